using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Enums;
using KSS_Parameters;
using LocationReferencingServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Media3D;
using Direction = JalroTix.Framework.Interactivity.Enums.Direction;

namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Common contract for every drawing feature: identity, properties, grips, connections and
    /// command invocation on the underlying engine object.
    /// </summary>
    public interface IFeature
    {
        /// <summary>
        /// Feature's lifetime indicator
        /// </summary>
        bool IsAlive { get; }
        /// <summary>
        /// Feature's modified state
        /// </summary>
        bool IsDirty { get; }
        /// <summary>
        /// Feature's ID
        /// </summary>
        string Id { get; }
        /// <summary>
        /// Feature's Alias
        /// </summary>
        string Alias { get; }
        /// <summary>
        /// Feature's Handle
        /// </summary>
        long Handle { get; }
        /// <summary>
        /// Feature's Properties
        /// </summary>
        /// <seealso cref="Core.Property"/>
        ObservableCollection<Property> Properties { get; }
        /// <summary>
        /// Feature's BasePoint if any. This property could be null.
        /// </summary>
        Nullable<Point3D> BasePoint { get; }
        /// <summary>
        /// Feature's Grips if any
        /// </summary>
        Tuple<GripType, Point3D>[] Grips { get; }
        /// <summary>
        /// Applies changes in property's value to Feature's underlying object in SF
        /// </summary>
        void Commit();
        /// <summary>
        /// Obtains latest values for all properties
        /// </summary>
        void GetLatestChanges();

        /// <summary>
        /// Custom Feature descriptor. By default, Feature Alias in CAD. User defined descriptors would be evaluated on 'GetCustomDescriptor' call.
        /// </summary>
        /// <remarks>
        /// Usage: 
        /// <code>CustomDescriptorExpression = "Description, Manufacturer, Model Number, Dimensions";</code>
        /// Any available parameter could be identified by its alias which would be replaced on <see cref="GetCustomDescriptor()"/> call.
        /// </remarks>
        /// <seealso cref="GetCustomDescriptor()"/>
        string CustomDescriptorExpression { get; set; }
        #region Connections
        /// <summary>
        /// Returns all connected features (physically, logically)
        /// </summary>
        /// <returns>List of all connected features (physically, logically)</returns>
        /// <seealso cref="ConnectedTo{T}()"/>
        /// <seealso cref="DirectlyConnectedTo()"/>
        /// <seealso cref="DirectlyConnectedTo{T}()"/>
        IEnumerable<Feature> ConnectedTo();
        /// <summary>
        /// Returns all connected features (physically, logically)
        /// </summary>
        /// <typeparam name="T">Feature type of which instances to return</typeparam>
        /// <returns>List of all connected features (physically, logically) of type <typeparamref name="T"/></returns>
        /// <seealso cref="ConnectedTo()"/>
        /// <seealso cref="DirectlyConnectedTo()"/>
        /// <seealso cref="DirectlyConnectedTo{T}()"/>
        IEnumerable<T> ConnectedTo<T>() where T : Feature;
        /// <summary>
        /// Returns all directly (physically, logically) connected features.
        /// </summary>
        /// <returns>List of all directly connected features</returns>
        /// <seealso cref="ConnectedTo()"/>
        /// <seealso cref="ConnectedTo{T}()"/>
        /// <seealso cref="DirectlyConnectedTo{T}()"/>
        IEnumerable<Feature> DirectlyConnectedTo();
        /// <summary>
        /// Returns all directly (physically, logically) connected features.
        /// </summary>
        /// <typeparam name="T">Feature type of which instances to return</typeparam>
        /// <returns>List of all connected features directly of type <typeparamref name="T"/></returns>
        /// <seealso cref="ConnectedTo()"/>
        /// <seealso cref="ConnectedTo{T}()"/>
        /// <seealso cref="DirectlyConnectedTo()"/>
        IEnumerable<T> DirectlyConnectedTo<T>() where T : Feature;
        /// <summary>
        /// Returns a collection of all features connected at <paramref name="point"/> via <see cref="EqualityComparer{T}.Default"/> comparer.
        /// </summary>
        /// <param name="point">A <see cref="Point3D"/> to check for connected features</param>
        /// <returns>A collection of all features connected at <paramref name="point"/></returns>
        /// <seealso cref="ConnectedAtPoint(Point3D, IEqualityComparer{Point3D})"/>
        /// <seealso cref="ConnectedAtPoint{T}(Point3D)"/>
        /// <seealso cref="ConnectedAtPoint{T}(Point3D, IEqualityComparer{Point3D})"/>
        IEnumerable<Feature> ConnectedAtPoint(Point3D point);
        /// <summary>
        /// Returns a collection of all features of type <typeparamref name="T"/> connected at <paramref name="point"/> via <see cref="EqualityComparer{T}.Default"/> comparer.
        /// </summary>
        /// <param name="point">A <see cref="Point3D"/> to check for connected features</param>
        /// <returns>A collection of all features of type <typeparamref name="T"/> connected at <paramref name="point"/></returns>
        /// <seealso cref="ConnectedAtPoint{T}(Point3D, IEqualityComparer{Point3D})"/>
        /// <seealso cref="ConnectedAtPoint(Point3D)"/>
        /// <seealso cref="ConnectedAtPoint(Point3D, IEqualityComparer{Point3D})"/>
        IEnumerable<T> ConnectedAtPoint<T>(Point3D point) where T : Feature;
        /// <summary>
        /// Returns a collection of all features of type <typeparamref name="T"/> connected at <paramref name="point"/> via <paramref name="comparer"/>.
        /// </summary>
        /// <param name="point">A <see cref="Point3D"/> to check for connected features</param>
        /// <param name="comparer">A <see cref="IEqualityComparer{T}"/> to evaluate <paramref name="point"/>
        /// Defining new <see cref="IEqualityComparer{T}"/> className : IEqualityComparer<Point3D> => new class..
        /// https://stackoverflow.com/a/1020665
        /// </param>
        /// <returns>A collection of all features of type <typeparamref name="T"/> connected at <paramref name="point"/></returns>
        /// <seealso cref="ConnectedAtPoint{T}(Point3D)"/>
        /// <seealso cref="ConnectedAtPoint(Point3D)"/>
        /// <seealso cref="ConnectedAtPoint(Point3D, IEqualityComparer{Point3D})"/>
        IEnumerable<T> ConnectedAtPoint<T>(Point3D point, IEqualityComparer<Point3D> comparer) where T : Feature;
        /// <summary>
        /// Returns a collection of all features connected at <paramref name="point"/> via <paramref name="comparer"/>.
        /// </summary>
        /// <param name="point">A <see cref="Point3D"/> to check for connected features</param>
        /// <param name="comparer">A <see cref="IEqualityComparer{T}"/> to evaluate <paramref name="point"/>
        /// Defining new <see cref="IEqualityComparer{T}"/> className : IEqualityComparer<Point3D> => new class..
        /// https://stackoverflow.com/a/1020665
        /// </param>
        /// <returns>A collection of all features connected at <paramref name="point"/></returns>
        /// <seealso cref="ConnectedAtPoint(Point3D)"/>
        /// <seealso cref="ConnectedAtPoint{T}(Point3D)"/>
        /// <seealso cref="ConnectedAtPoint{T}(Point3D, IEqualityComparer{Point3D})"/>
        IEnumerable<Feature> ConnectedAtPoint(Point3D point, IEqualityComparer<Point3D> comparer);
        /// <summary>
        /// Returns a collection containing all points where <paramref name="connectedFeature"/> is connected.
        /// </summary>
        /// <returns>Returns a collection containing all connection points where <paramref name="connectedFeature"/> is connected.</returns>
        IEnumerable<Point3D> GetConnectionPoints(Feature connectedFeature);
        /// <summary>
        /// Checks whether specified <paramref name="point"/> is directly connected (bidirectional) to <paramref name="connectedFeature"/>
        /// </summary>
        /// <param name="connectedFeature">The <see cref="Feature">Feature</see> feature</param>
        /// <param name="point">The <see cref="Point3D">Point</see> to check for bidirectional directly physical connection</param>
        /// <returns>True if the connection used physically to bidirectionally connect equipment at specified <paramref name="point"/> otherwise False</returns>
        /// <seealso cref="GetConnectionOwnerAtPoint(Feature, Point3D)"/>
        bool IsConnectionAtPointBidirectional(Feature connectedFeature, Point3D point);
        /// <summary>
        /// Checks whether specified <paramref name="point"/> is directly connected (bidirectional) to <paramref name="connectedFeature"/>
        /// </summary>
        /// <param name="connectedFeature">The <see cref="Feature">Feature</see> feature</param>
        /// <param name="point">The <see cref="Point3D">Point</see> to check for bidirectional directly physical connection</param>
        /// <returns>String.Empty or Reference SFId in string format if the connection used physically to bidirectionally connect at specified <paramref name="point"/>, otherwise returns NULL if there is no directly bidirectional connection</returns>
        /// <seealso cref="IsConnectionAtPointBidirectional(Feature, Point3D)"/>
        string GetConnectionOwnerAtPoint(Feature connectedFeature, Point3D point);
        /// <summary>
        /// Returns distance to the given <paramref name="point"/>
        /// https://stackoverflow.com/a/20938875
        /// http://mathworld.wolfram.com/Point-LineDistance3-Dimensional.html
        /// https://www.gamedev.net/forums/topic/533965-point-to-line-segment-distance-3d/
        /// </summary>
        /// <returns>The distance between closest vertex and the given <paramref name="point"/> as it appors on the line</returns>
        /// <exception cref="ArgumentException">
        /// - Throws ArgumentException if feature is not a polyline type i.e. line (polyline with 2 vertices) 
        /// vertex index is out of bounds. i.e. indices.Length > 2
        /// </exception>
        double DistanceTo(Point3D point);
        #endregion
        #region CustomDescriptor
        /// <summary>
        /// Evaluates custom descriptor expression. If it is not defined (null or empty) it would be set to default expression.
        /// </summary>
        /// <seealso cref="CustomDescriptorExpression"/>
        /// <exception cref="NullReferenceException">
        /// Throws exception if <see cref="CustomDescriptorExpression"/> is not defined i.e. null or empty. This method should be called only after evaluating <see cref="CustomDescriptorExpression"/> at least once.
        /// </exception>
        string GetCustomDescriptor();

        /// <summary>
        /// Evaluates specified expression. This method assigns given expression to <see cref="CustomDescriptorExpression"/> and evaluates it.
        /// </summary>
        /// <seealso cref="CustomDescriptorExpression"/>
        /// <exception cref="ArgumentNullException">
        /// Throws exception if <paramref name="expression"/> is undefined i.e. null or empty.
        /// </exception>
        string GetCustomDescriptor(string expression);
        #endregion
        #region Physical Connections
        /// <summary>
        /// Connects this with a new sibling equipment
        /// </summary>
        /// <param name="equipment">another exciting sibling <see cref="Feature">Feature</see></param>
        /// <returns>True if successfully connected, otherwise False</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="equipment" /> cannot be null</exception>
        /// <exception cref="System.ArgumentException">
        /// Method expects sibling equipment only.
        /// Or
        /// Method does not expect specified equipment instance of an equipment with physical connection but without an 'sfid' parameter.
        /// Method expects equipment with physical connection but without an 'sfid' parameter.
        /// Or
        /// 'sfid' is not a valid Guid<paramref name="equipment" />.Params["sfid"].Value
        /// </exception>
        /// <exception cref="System.NotImplementedException">This method does not implement 'SFPhysicalConnectionInfo' method</exception>
        bool AddPhysicalConnectionWithEquipment(Feature equipment);
        /// <summary>
        /// Connects this with a new sibling equipment
        /// </summary>
        /// <param name="equipment">another exciting sibling <see cref="Feature">Feature</see></param>
        /// <param name="connectionTag">Tag associated with this <paramref name="equipment"/> (this) physical connection.</param>
        /// <param name="connectedObjectVertexIndex">Vertex index of this equipment (this) to which new <paramref name="equipment"/> is connected.</param>
        /// <param name="vertexIndex">Vertex index of <paramref name="equipment"/> connected to this object</param>
        /// <returns>True if successfully connected, otherwise False</returns>
        bool AddPhysicalConnectionWithEquipment(Feature equipment, string connectionTag, int connectedObjectVertexIndex, int vertexIndex, Direction connectionDirection);
        /// <summary>
        /// Checks for presence of physical connection with specified equipment
        /// </summary>
        /// <param name="equipment">other sibling <see cref="Equipment">Equipment</see></param>
        /// <returns>True if they're connected with a valid connection link, otherwise False</returns>
        bool HasPhysicalConnectionWithEquipment(Feature equipment);
        /// <summary>
        /// Checks physical connection with equipment which satisfies given <paramref name="predicate"/>
        /// </summary>
        /// /// <param name="predicate">A method which satisfies the given <parmref name="predicate"/></param>
        /// <returns>True if this is connected to another equipment which fulfills specified <paramref name="predicate"/> else False is returned</returns>
        /// <seealso cref="HasPhysicalConnectionWithEquipment(Feature)"/>
        bool HasPhysicalConnectionWithEquipment(Predicate<IPhysicalConnectionInfo> predicate);
        /// <summary>
        /// Removes physical connection with given <paramref name="equipment"/>
        /// </summary>
        /// <param name="equipment">Another <see cref="Feature">Feature</see></param>
        /// <returns>True if physical connection with specified <paramref name="equipment"/> is successfully removed otherwise False</returns>
        bool RemovePhysicalConnectionWithEquipment(Feature equipment);
        /// <summary>
        /// Removes specific physical connection with given connectionTag and connectedObjectsVertexIndex.
        /// </summary>
        /// <param name="connectionTag">Tag associated with the connection link for <paramref name="equipment">Equipment</paramref></param>
        /// <param name="connectedObjectsVertexIndex">Vertex index of <paramref name="equipment">Equipment</paramref> with which the connection link is established</param>
        /// <returns>True if specified physical connection is successfully removed otherwise False</returns>
        bool RemovePhysicalConnectionWithEquipment(Predicate<IPhysicalConnectionInfo> predicate);
        /// <summary>
        /// Returns a collection of all physically connected siblings of type <typeparamref name="T"/>
        /// </summary>
        /// <typeparam name="T">An object inheriting <see cref="Feature">Feature</see></typeparam>
        /// <returns>Collection of all physically connected Feature of specified type <typeparamref name="T"/></returns>
        /// <seealso cref="GetPhysicallyConnectedEquipment{T}(Predicate{IPhysicalConnectionInfo})"/>
        IEnumerable<T> GetPhysicallyConnectedEquipment<T>() where T : Feature;
        /// <seealso cref="GetPhysicallyConnectedEquipment{T}()"/>
        IDictionary<T, IList<IPhysicalConnectionInfo>> GetPhysicallyConnectedEquipment<T>(Predicate<IPhysicalConnectionInfo> predicate) where T : Feature;
        #endregion
        /// <summary>
        /// Invokes a command on this SFFeature. If command does not exist, it returns null
        /// and if command is void, null is returned.
        /// </summary>
        /// <param name="commandName">Name of command to invoke.</param>
        /// <param name="args">Optional arguments</param>
        /// <returns>The return value of a non-void command otherwise returns null</returns>
        /// <exception cref="Exception">May throw exception when command is executed</exception>
        /// <exception cref="ArgumentException">
        /// One or more required parameters as defined in command could not be found.
        /// </exception>
        object InvokeCommand(string commandName, params object[] args);
    }

    /// <summary>
    /// Read-only view of one physical link between two features, compared field by field in
    /// PhysicalConnectionInfo.Equals.
    /// </summary>
    public interface IPhysicalConnectionInfo
    {
        /// <summary>
        /// In PhysicalConnectionInfo built from an engine record this is a hex hash of the engine
        /// id, not the id itself.
        /// </summary>
        string ConnectedObjectId { get; }
        string ConnectionTag { get; }
        int ConnectedObjectsVertexIndex { get; }
        /// <summary>
        /// Vertex index on this feature's side of the link, paired with ConnectedObjectsVertexIndex
        /// on the other feature.
        /// </summary>
        int VertexIndex { get; }
        /// <summary>
        /// A flags value; TwoWay means both In and Out are set.
        /// </summary>
        Direction ConnectionDirection { get; }
    }
}
