using JalroTix.Framework.Interactivity.Enums;
using JalroTix.Framework.Interactivity.Extensions;
using JalroTix.Framework.Interactivity.Features;
using JalroTix.Framework.Interactivity.Interfaces;
using JalroTix.Tools.Hashing;
using KTS_FrameworkTools.Types;
using BrateLio.KTS_SFtoGEDIUI.Parameters;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain;
using BrateLio.StreetFeatureEngineDomain.Extensions;
using BrateLio.StreetFeatureEngineDomain.GroupAssociations;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using KSS_Parameters.Parameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Media3D;

namespace JalroTix.Framework.Interactivity.Core
{
    public abstract class Feature : IFeature
    {
        internal WeakReferenceEmulator featureRef;
        internal Guid featureId;
        private Guid engineId;

        private string id;
        private string alias;
        private bool isDirty;
        private ObservableCollection<Property> properties;
        private Point3D? basePoint;
        private long handle;
        private Tuple<GripType, Point3D>[] grips;

        #region IFeature Implementation
        /// <value>
        /// Determine whether the original reference of the 'Feature' object still exists.
        /// </value>
        public bool IsAlive
        {
            get
            {
                return this.featureRef.IsAlive;
            }
        }

        /// <value>
        /// Unique FNV-1a 32 bit hash represented as HEX String of the original Feature
        /// </value>
        public string Id
        {
            get
            {
                return this.id;
            }
        }

        /// <value>
        /// Alias of the original Feature
        /// </value>
        public string Alias
        {
            get
            {
                return this.alias;
            }
        }

        /// <value>
        /// Indicates if the Feature has included unsaved changes to its properties
        /// </value>
        public bool IsDirty
        {
            get
            {
                // A feature counts as dirty if the collection itself changed or if any single
                // property has pending edits.
                return this.isDirty || this.properties.Any(prop => prop.IsDirty);
            }
        }

        /// <value>
        /// Gets a list of property items found in the Feature
        /// Including the readonly ones
        /// </value>
        public ObservableCollection<Property> Properties
        {
            get
            {
                return this.properties;
            }
        }

        /// <value>
        /// The base point where the feature where drawn at
        /// </value>
        public Point3D? BasePoint
        {
            get
            {
                return this.basePoint;
            }
        }

        /// <value>
        /// Handle of the Feature.
        /// Not to be used for heavy identification since it can be changed upon adding to database.
        /// </value>
        public long Handle
        {
            get
            {
                return this.handle;
            }
        }

        #endregion

        #region Internal Constructors

        internal Feature()
        {
        }

        /// <summary>
        /// Internal Constructor to initialize a wrapped Feature using the most common SFStreetFeature properties
        /// </summary>
        internal Feature(Guid engineId, SFStreetFeature instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("Instance is null");
            }

            this.engineId = engineId;
            this.featureId = instance.ID;
            // The handle is read once here and not refreshed by GetLatestChanges, so it can go
            // stale.
            this.handle = instance.GetCADHandle(engineId);
            // Id is an FNV-1a 32-bit hash of the Guid text, shown as hex. It is short and stable
            // for a given ID, but unlike featureId it is not guaranteed unique.
            this.id = instance.ID.ToString().GetHashCodeFNV1a32AsHexString();
            this.alias = instance.Alias ?? "";

            // Using Weak Refs so that we don't lock the original SFStreetFeature objects
            this.featureRef = new WeakReferenceEmulator(this.engineId, this.featureId);

            // Grips and properties are loaded eagerly at construction. A collected engine object
            // makes the constructor throw from RefreshBasePoint.
            this.RefreshInternals();
        }

        #endregion

        #region IFeature Implementation
        public virtual void GetLatestChanges()
        {
            this.RefreshInternals();
        }
        #endregion

        #region Private Refresh Functions
        private void RefreshInternals()
        {
            // The order matters: each refresh throws ArgumentNullException if the target is gone.
            // If that happens, the base point may already be updated while grips and properties
            // keep their old values.
            this.RefreshBasePoint();
            this.RefreshGrips();
            this.RefreshProperties();
        }

        private void RefreshBasePoint()
        {
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new ArgumentNullException("Instance is null");
            }
            Vertex basePointSF = instance.BasePoint();
            // A null engine base point leaves the previous value in place instead of clearing it.
            // After construction this means BasePoint stays null.
            if (basePointSF != null)
            {
                this.basePoint = basePointSF.ToPoint3D();
            }
        }

        private void RefreshGrips()
        {
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new ArgumentNullException("Instance is null");
            }

            // Grips without a position are skipped, so the array can be shorter than the engine's
            // grip list, or empty.
            this.grips = instance.GeometryTree.Grips.Where(grip => grip.Position != null).Select(grip => Tuple.Create(grip.GripType.ToGripType(), grip.Position.ToPoint3D())).ToArray();
        }

        private void RefreshProperties()
        {
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new ArgumentNullException("Instance is null");
            }

            IEnumerable<Property> attributes =
                instance.RetrieveViewableAttributes()
                    .Select(attribute =>
                    {
                        string tag;

                        attribute.TryGetFormattedBIMTag(out tag);

                        return new {Name = tag, Attribute = attribute };
                    })
                    .Where(temp => temp.Name != null)
                    .Select(temp =>
                        new Property(
                            () =>
                            {
                                // The property resolves its attribute lazily by tag on each
                                // access. This way it follows the live feature after a refresh
                                // instead of holding a stale SFAttribute.
                                string name = temp.Name;
                                SFStreetFeature sf = this.featureRef.Target;
                                // Returning null when the engine object is gone lets the Property
                                // handle a dead feature itself instead of throwing here.
                                if (sf == null)
                                {
                                    return null;
                                }
                                else
                                {
                                    try
                                    {
                                        SFAttribute first = sf.RetrieveViewableAttributes()
                                            .FirstOrDefault(attr =>
                                            {
                                                string tempName;

                                                return attr.TryGetFormattedBIMTag(out tempName) &&
                                                       tempName.Equals(name);
                                            });
                                        // If no attribute has the tag any more, first is null but
                                        // the tuple is still returned with the live feature.
                                        return Tuple.Create(sf, (object)first);
                                    }
                                    catch
                                    {
                                        return null;
                                    }
                                }
                            },
                            temp.Name));

            IEnumerable<Property> parameters =
                instance.RetrieveViewableParameters(out Dictionary<Guid, Guid[]> mapping)
                    .Select(parameter =>
                    {
                        string tag;

                        parameter.TryGetFormattedBIMTag(this.featureRef.Target, out tag);

                        return new { Name = tag, Obj = parameter };
                    })
                    .Where(temp => temp.Name != null)
                    .Select(temp =>
                        new Property(
                            () =>
                            {
                                string name = temp.Name;
                                // The mapping key comes from the first retrieval, and its group
                                // list is snapshotted here. The lookup below then matches on both
                                // the tag and this exact list, so two parameters that share a tag
                                // but belong to different groups are not mixed up.
                                Guid[] mappingObject = mapping[temp.Obj.RuntimeID].ToArray();
                                SFStreetFeature sf = this.featureRef.Target;
                                if (sf == null)
                                {
                                    return null;
                                }
                                else
                                {
                                    try
                                    {
                                        PRMParameter first =
                                            sf.RetrieveViewableParameters(out Dictionary<Guid, Guid[]> map)
                                                .FirstOrDefault(param =>
                                                {
                                                    // Again getting the second parameter to better trust that it will have the updated tag
                                                    string tempName;

                                                    // The tag alone can repeat across parameters, so the
                                                    // mapping sequence must match too. SequenceEqual is
                                                    // order-sensitive, so the mapped Guids must come
                                                    // back in the same order on every retrieval.
                                                    return param.TryGetFormattedBIMTag(sf, out tempName) &&
                                                           tempName.Equals(name) &&
                                                           mappingObject.SequenceEqual(map[param.RuntimeID]);
                                                });
                                        return Tuple.Create(sf, (object)first);
                                    }
                                    catch
                                    {
                                        return null;
                                    }
                                }
                            },
                            temp.Name));
            // First call: build the collection and wire the dirty flag. Any later add or remove
            // marks the feature dirty; a refresh clears the flag once it has rebuilt the list.
            if (this.properties == null)
            {
                this.properties = new ObservableCollection<Property>(attributes.Concat(parameters));
                // The handler is attached only once.
                this.properties.CollectionChanged += (s, e) => { this.isDirty = true; };
            }
            else
            {
                // Properties flagged IsLocal exist only on the wrapper. They are kept and
                // re-appended after the engine-backed ones, so they always sit at the end.
                Property[] localProperties = this.properties.Where(p => p?.IsLocal ?? false).ToArray();
                this.properties.Clear();
                foreach (var p in attributes.Concat(parameters))
                {
                    this.properties.Add(p);
                }
                foreach (var p in localProperties)
                {
                    this.properties.Add(p);
                }
                this.isDirty = false;
            }
        }
        #endregion

        #region IFeature Implementation
        /// <value>
        /// Gets the list of grip points found in the Feature
        /// </value>
        public Tuple<GripType, Point3D>[] Grips
        {
            get
            {
                return this.grips;
            }
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all Feature connected to the original one regardless of how many hops to get there on the network.
        /// </summary>
        /// <returns>Returns all Feature instances</returns>
        public IEnumerable<Feature> ConnectedTo()
        {
            List<Feature> output = new List<Feature>();
            SFStreetFeature instance = this.featureRef.Target;
            if (instance != null)
            {
                output.AddRange(instance.GetConnectedFeaturesOfType(typeof(SFStreetFeature), false).Select(feature => GetFeature(this.engineId, feature)));
            }
            return output;
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets the connected features of 'T' type regardless of how many hops to get there on the network.
        /// </summary>
        /// <typeparam name="T">Feature type</typeparam>
        /// <returns>Returns all Feature instances of 'T' type</returns>
        public IEnumerable<T> ConnectedTo<T>() where T : Feature
        {
            return this.ConnectedTo().OfType<T>();
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Get all Feature connected to the original one.
        /// </summary>
        /// <returns>Returns all Feature instances</returns>
        public IEnumerable<Feature> DirectlyConnectedTo()
        {
            List<Feature> output = new List<Feature>();
            SFStreetFeature instance = this.featureRef.Target;
            if (instance != null)
            {
                output.AddRange(instance.GetConnectedFeaturesOfType(typeof(SFStreetFeature), false, directlyOnly: true).Select(feature => GetFeature(this.engineId, feature)));
            }
            return output;
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all Feature directly connected to the original one.
        /// </summary>
        /// <typeparam name="T">Feature type</typeparam>
        /// <returns>Returns all Feature instances of 'T' type</returns>
        public IEnumerable<T> DirectlyConnectedTo<T>() where T : Feature
        {
            return this.DirectlyConnectedTo().OfType<T>();
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Get all Feature connected at a point within this Feature's geometry.
        /// </summary>
        /// <param name="point">The Point3D on which to search for connected features</param>
        /// <returns>Returns all Feature instances</returns>
        public IEnumerable<Feature> ConnectedAtPoint(Point3D point)
        {
            return this.ConnectedAtPoint(point, null);
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all Feature of 'T' type connected at a point within this Feature's geometry.
        /// </summary>
        /// <typeparam name="T">The Feature type to look for</typeparam>
        /// <param name="point">The Point3D on which to search for connected features of 'T' type</param>
        /// <returns>Returns all Feature instances of 'T' type</returns>
        public IEnumerable<T> ConnectedAtPoint<T>(Point3D point) where T : Feature
        {
            return this.ConnectedAtPoint<T>(point, null);
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all Feature of 'T' type connected at a point within this Feature's geometry.
        /// </summary>
        /// <typeparam name="T">The Feature type to look for</typeparam>
        /// <param name="point">The Point3D on which to search for connected features of 'T' type</param>
        /// <param name="comparer">The IEqualityComparer to use while searching (Useful for True equality)</param>
        /// <returns>Returns all Feature instances of 'T' type</returns>
        public IEnumerable<T> ConnectedAtPoint<T>(Point3D point, IEqualityComparer<Point3D> comparer) where T : Feature
        {
            return this.ConnectedAtPoint(point, comparer).OfType<T>();
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all Feature connected at a point within this Feature's geometry.
        /// </summary>
        /// <param name="point">The Point3D on which to search for connected features</param>
        /// <param name="comparer">The IEqualityComparer to use while searching (Useful for True equality)</param>
        /// <returns>Returns all Feature instances</returns>
        public IEnumerable<Feature> ConnectedAtPoint(Point3D point, IEqualityComparer<Point3D> comparer)
        {
            List<Feature> output = new List<Feature>();

            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                return output;
            }

            // Check Child Connections
            foreach (GroupMemberAssoc gma in instance.ChildConnections.Associations)
            {
                if (gma.IsOK() && gma.GroupMember is SFStreetFeature)
                {
                    Point3D tempP = gma.OwnersConnector.Position.ToPoint3D();

                    if (comparer == null)
                    {
                        // Without a comparer, Point3D.Equals is an exact floating-point match. A
                        // tolerant comparer is needed for points that are computed rather than
                        // read from a connector.
                        if (point.Equals(tempP))
                        {
                            output.Add(GetFeature(this.engineId, (SFStreetFeature)gma.GroupMember));
                        }
                    }
                    else
                    {
                        if (comparer.Equals(point, tempP))
                        {
                            output.Add(GetFeature(this.engineId, (SFStreetFeature)gma.GroupMember));
                        }
                    }
                }
            }

            // Check Parent Connections
            foreach (GroupMemberAssoc gma in instance.ParentConnections.Associations)
            {
                if (gma.IsOK() && gma.GroupOwner is SFStreetFeature)
                {
                    Point3D tempP = gma.OwnersConnector.Position.ToPoint3D();

                    if (comparer == null)
                    {
                        if (point.Equals(tempP))
                        {
                            output.Add(GetFeature(this.engineId, (SFStreetFeature)gma.GroupOwner));
                        }
                    }
                    else
                    {
                        if (comparer.Equals(point, tempP))
                        {
                            output.Add(GetFeature(this.engineId, (SFStreetFeature)gma.GroupOwner));
                        }
                    }
                }
            }

            return output;
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all points that connects this Featuer to another one.
        /// </summary>
        /// <param name="connectedFeature">The 'other' Feature instance to look for</param>
        /// <returns>Returns all Point3D connections found</returns>
        public IEnumerable<Point3D> GetConnectionPoints(Feature connectedFeature)
        {
            List<Point3D> output = new List<Point3D>();
            if (connectedFeature == null)
            {
                return output;
            }

            SFStreetFeature instance = this.featureRef.Target;
            SFStreetFeature connectedInstance = connectedFeature.featureRef.Target;
            if (instance == null || connectedInstance == null)
            {
                return output;
            }

            // Check Child Connections
            foreach (GroupMemberAssoc gma in instance.ChildConnections.Associations)
            {
                // Child associations are matched on ConnectedObjectID and parent associations on
                // OwnersID. Each identifies the other side of the link.
                if (gma.IsOK() && gma.GroupMember is SFStreetFeature && gma.ConnectedObjectID == connectedInstance.ID)
                {
                    output.Add(gma.OwnersConnector.Position.ToPoint3D());
                }
            }

            // Check Parent Connections
            foreach (GroupMemberAssoc gma in instance.ParentConnections.Associations)
            {
                if (gma.IsOK() && gma.GroupOwner is SFStreetFeature && gma.OwnersID == connectedInstance.ID)
                {
                    output.Add(gma.OwnersConnector.Position.ToPoint3D());
                }
            }

            return output;
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Returns whether the connection between this Feature and another one is Bi-Directional.
        /// </summary>
        /// <param name="connectedFeature">The 'other' Feature instance to look for</param>
        /// <param name="point">The Point3D at which to look for</param>
        /// <returns>Returns whether is Bi-Directional at this point</returns>
        public bool IsConnectionAtPointBidirectional(Feature connectedFeature, Point3D point)
        {
            if (connectedFeature == null)
            {
                return false;
            }

            SFStreetFeature instance = this.featureRef.Target;
            SFStreetFeature connectedInstance = connectedFeature.featureRef.Target;
            if (instance == null || connectedInstance == null)
            {
                return false;
            }

            // Check Child Connections
            foreach (GroupMemberAssoc gma in instance.ChildConnections.Associations)
            {
                if (gma.IsOK() && gma.GroupMember is SFStreetFeature && gma.ConnectedObjectID == connectedInstance.ID)
                {
                    Point3D tempP = gma.OwnersConnector.Position.ToPoint3D();

                    // This matches exactly, with no comparer option. The first matching connector
                    // decides the result, and false also covers the case where no connection is
                    // found.
                    if (point.Equals(tempP))
                    {
                        // This cast assumes OwnersConnector is an SFConnector. Any other connector
                        // type throws InvalidCastException.
                        return ((SFConnector)gma.OwnersConnector).IsBiDir;
                    }
                }
            }

            // Check Parent Connections
            foreach (GroupMemberAssoc gma in instance.ParentConnections.Associations)
            {
                if (gma.IsOK() && gma.GroupOwner is SFStreetFeature && gma.OwnersID == connectedInstance.ID)
                {
                    Point3D tempP = gma.OwnersConnector.Position.ToPoint3D();

                    if (point.Equals(tempP))
                    {
                        return ((SFConnector)gma.OwnersConnector).IsBiDir;
                    }
                }
            }

            return false;
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets the connection 'owner'. Useful to figure out the flow of bi-directionality.
        /// </summary>
        /// <param name="connectedFeature">The 'other' Feature instance to look for</param>
        /// <param name="point">The Point3D at which to look for</param>
        /// <returns>Returns the owner's ID of the connection</returns>
        public string GetConnectionOwnerAtPoint(Feature connectedFeature, Point3D point)
        {
            if (connectedFeature == null)
            {
                return null;
            }

            SFStreetFeature instance = this.featureRef.Target;
            SFStreetFeature connectedInstance = connectedFeature.featureRef.Target;
            if (instance == null || connectedInstance == null)
            {
                return null;
            }

            // Check Child Connections
            foreach (GroupMemberAssoc gma in instance.ChildConnections.Associations)
            {
                if (gma.IsOK() && gma.GroupMember is SFStreetFeature && gma.ConnectedObjectID == connectedInstance.ID)
                {
                    Point3D tempP = gma.OwnersConnector.Position.ToPoint3D();

                    if (point.Equals(tempP))
                    {
                        // A match in ChildConnections means this feature owns the connection, and
                        // a match in ParentConnections means the other feature does. The hex Id of
                        // the owning side is returned.
                        return this.Id;
                    }
                }
            }

            // Check Parent Connections
            foreach (GroupMemberAssoc gma in instance.ParentConnections.Associations)
            {
                if (gma.IsOK() && gma.GroupOwner is SFStreetFeature && gma.OwnersID == connectedInstance.ID)
                {
                    Point3D tempP = gma.OwnersConnector.Position.ToPoint3D();

                    if (point.Equals(tempP))
                    {
                        return connectedFeature.Id;
                    }
                }
            }

            return null;
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets the distance in survey feet between this Feature's BasePoint and a specific Point3D.
        /// </summary>
        /// <param name="point">The second Point3D to use on measuring the distance</param>
        /// <returns>Returns the survey feet distance between the two Point3D</returns>
        public double DistanceTo(Point3D point)
        {
            // Returns NaN when there is no base point, so callers must check with double.IsNaN
            // rather than compare the value. Example: (0,0,0) to (3,4,0) gives 5.
            return this.BasePoint.HasValue ? Feature.DistanceBetweenPoints(this.BasePoint, point) : double.NaN;
        }

        /// <summary>
        /// Gets the distance in survey feet between two Point3D.
        /// </summary>
        /// <returns>Returns the survey feet distance between the two Point3D</returns>
        internal static double DistanceBetweenPoints(Point3D? pt1, Point3D? pt2)
        {
            if (!pt1.HasValue || !pt2.HasValue)
            {
                return double.NaN;
            }

            // This is plain 3D Euclidean distance in the drawing's units. No unit conversion is
            // done here.
            return Math.Sqrt(Math.Pow(pt2.Value.X - pt1.Value.X, 2) + Math.Pow(pt2.Value.Y - pt1.Value.Y, 2) + Math.Pow(pt2.Value.Z - pt1.Value.Z, 2));
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Adds the changes stored in memory in the in-memory Street Works DB
        /// </summary>
        public virtual void Commit()
        {
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }

            // Each property is committed first. The engine object is then marked dirty and
            // redrawn, so the redraw reflects the new values.
            foreach (Property p in this.properties)
            {
                p.Commit();
            }

            instance.MarkAsDirty();
            BrateLio.StreetFeatureEngineDomain.SFEngine.StreetFeatureEngineManager.Instance
                .GetEngineByID(this.engineId).RefreshAndRedraw(instance);
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Get or Set the CDE expression used in a feature
        /// </summary>
        public string CustomDescriptorExpression
        {
            get
            {
                SFStreetFeature instance = this.featureRef.Target;
                if (instance == null)
                {
                    throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
                }
                return instance.CustomDescriptorExpression;
            }
            set
            {
                SFStreetFeature instance = this.featureRef.Target;
                if (instance == null)
                {
                    throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
                }
                instance.CustomDescriptorExpression = value;
            }
        }

        /// <summary>
        /// Get the Custom descriptor in the place, using the default format, if available
        /// </summary>
        /// <returns>The Feature Custom descriptor</returns>
        public string GetCustomDescriptor()
        {
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            // An empty expression here selects the default format. The string overload below
            // instead returns "" for blank input without calling the engine.
            return instance.GetCustomDescriptor("");
        }

        /// <summary>
        /// Get the Custom descriptor in the place, using a custom expression
        /// </summary>
        /// <returns>The Feature Custom descriptor, an empty string if there was an error</returns>
        public string GetCustomDescriptor(string expression)
        {
            if (String.IsNullOrWhiteSpace(expression))
            {
                return "";
            }
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            return instance.GetCustomDescriptor(expression);
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Create a physical connection with any other piece of equipment (with or without a Cable)
        /// </summary>
        /// <param name="equipment">The equipment to add the connection to</param>
        /// <returns>true if the connection was successful, false if there was any error</returns>
        public bool AddPhysicalConnectionWithEquipment(Feature equipment)
        {
            if (equipment == null)
            {
                return false;
            }
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            // If the target has been collected, a null Target is passed on to the engine call
            // rather than being rejected here.
            return instance.AddPhysicalConnectionWithEquipmentBothWays(equipment.featureRef.Target);
        }

        /// <summary>
        /// Create a physical connection with any other piece of equipment (with or without a Cable)
        /// </summary>
        /// <param name="equipment">The equipment to add the connection to</param>
        /// <param name="connectionTag">Tag associated with this pair of physically connected pair of equipment. Relevant to differentiate multiple physical connections between the same pair of equipment.</param>
        /// <param name="connectedObjectVertexIndex">Connector (vertex) to be used in the connected object. If this connection has a cable attached, the cable's ends will be used, not the physical equipment connectors.</param>
        /// <param name="vertexIndex">Connector (vertex) to be used in the owner object. If this connection has a cable attached, the cable's ends will be used, not the physical equipment connectors.</param>
        /// <param name="connectionDirection">Direction of the physical equipment connections.</param>
        /// <returns>true if the connection was successful, false if there was any error</returns>
        public bool AddPhysicalConnectionWithEquipment(Feature equipment, string connectionTag = "", int connectedObjectVertexIndex = -1, int vertexIndex = -1, Interactivity.Enums.Direction connectionDirection = Interactivity.Enums.Direction.TwoWay)
        {
            if (equipment == null)
            {
                return false;
            }
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            return instance.AddPhysicalConnectionWithEquipmentBothWays(equipment.featureRef.Target, connectionTag, connectedObjectVertexIndex, vertexIndex, connectionDirection.ConvertTo<BrateLio.StreetFeatureEngineDomain.StreetFeature.Direction>());
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Checks if this feature has a physical connection with the given equipment, regardless of the connection info like direction and vertices.
        /// </summary>
        /// <param name="equipment">Equipment to be checked</param>
        /// <returns>True if this featuree has a connection with the given equipment (any connection direction or vertices) false otherwise</returns>
        public bool HasPhysicalConnectionWithEquipment(Feature equipment)
        {
            if (equipment == null)
            {
                return false;
            }
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            // This matches on the other feature's engine ID only, so it ignores tag, direction and
            // vertex indices.
            return instance.HasPhysicalConnectionWithEquipment(pci => pci.ConnectedObjectID == equipment.featureId);
        }

        /// <summary>
        /// Checks if this feature has a physical connection with the given equipment, using the given predicate to match connection infos
        /// </summary>
        /// <param name="predicate">Predicate that must be true for the connection infos that relate the two equipment instances</param>
        /// <returns>True if this featuree has a connection with the given equipment and the given connection info conditions, false otherwise</returns>
        public bool HasPhysicalConnectionWithEquipment(Predicate<IPhysicalConnectionInfo> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException($"'{nameof(predicate)}' cannot be null");
            }
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            return instance.HasPhysicalConnectionWithEquipment(pci => predicate(pci.ToPhysicalConnectionInfo()));
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Removes any physical connection between this equipment and the given equipment, regardless of connection info like direction and vertices
        /// </summary>
        /// <param name="equipment">The equipment to remove the connection from</param>
        /// <returns>True if at least one physical connection was removed. False otherwise</returns>
        public bool RemovePhysicalConnectionWithEquipment(Feature equipment)
        {
            if (equipment == null)
            {
                return false;
            }
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            return instance.RemovePhysicalConnectionWithEquipment(pci => pci.ConnectedObjectID == equipment.featureId);
        }

        /// <summary>
        /// Removes any physical connection between this equipment and the given equipment, using the given predicate to match physical connection infos
        /// </summary>
        /// <param name="predicate">Predicate that must be true for the physical connection infos to be removed</param>
        /// <returns>True if at least one physical connection was removed. False otherwise</returns>
        public bool RemovePhysicalConnectionWithEquipment(Predicate<IPhysicalConnectionInfo> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException($"'{nameof(predicate)}' cannot be null");
            }
            SFStreetFeature instance = this.featureRef.Target;
            if (instance == null)
            {
                throw new InvalidOperationException("The original instance of this Feature is not accessible any more");
            }
            return instance.RemovePhysicalConnectionWithEquipment(pci => predicate(pci.ToPhysicalConnectionInfo()));
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all the equipment physically connected to this feature, regardless of connection info like direction, connector and tag.
        /// If no typing is specified, or the resulting connected equipment cannot be typed as a wrapper-Feature type 'T', they are simply not returned
        /// ex: var connectedLuminaires = myEquipment.GetPhysicallyConnectedEquipment&lt;LightingLuminaire&gt;(); ----> Get all connected luminaires
        /// </summary>
        /// <typeparam name="T">Feature Type or Any if no type is required</typeparam>
        /// <returns>All the connection equipment that was found with path to Cabling</returns>
        public IEnumerable<T> GetPhysicallyConnectedEquipment<T>() where T : Feature
        {
            List<Feature> connectedEquipment = new List<Feature>();
            SFStreetFeature instance = this.featureRef.Target;
            if (instance != null)
            {
                // The true argument asks for equipment found through cabling. Every physical
                // connection is kept, and T filtering happens after wrapping.
                connectedEquipment.AddRange(instance.GetPhysicallyConnectedEquipment<SFStreetFeature>(pci => true, true).Select(kvp => kvp.Key).Select(feature => GetFeature(engineId, feature)));
            }
            return connectedEquipment.OfType<T>();
        }
        #endregion

        #region IFeature Implementation
        /// <summary>
        /// Gets all the equipment physically connected to this feature, together with the physical connection infos that associate each connected equipment with the wrapper-Feature
        /// If no typing is specified, or the resulting connected equipment cannot be typed as a wrapper-Feature type 'T', they are simply not returned.
        /// ex: var connectedLuminaires = 
        ///         myEquipment.GetPhysicallyConnectedEquipment&lt;LightingLuminaire&gt;(pci => pci.ConnectionTag == "Supply"); ----> Gets all connected luminaires with physical connections between them with a tag equal to "Supply"
        /// </summary>
        /// <typeparam name="T">Feature Type or Any if no type is required</typeparam>
        /// <param name="predicate">Predicate to which physical connections must be true</param>
        /// <returns>All the connection equipment that was found with path to Cabling</returns>
        public IDictionary<T, IList<IPhysicalConnectionInfo>> GetPhysicallyConnectedEquipment<T>(Predicate<IPhysicalConnectionInfo> predicate) where T : Feature
        {
            if (predicate == null)
            {
                throw new ArgumentNullException($"'{nameof(predicate)}' cannot be null");
            }
            Dictionary<T, IList<IPhysicalConnectionInfo>> connectedEquipment = new Dictionary<T, IList<IPhysicalConnectionInfo>>();
            SFStreetFeature instance = this.featureRef.Target;
            if (instance != null)
            {
                foreach (var kvp in instance.GetPhysicallyConnectedEquipment<SFStreetFeature>(pci => true, true)
                    .ToDictionary(keySelector => GetFeature(engineId, keySelector.Key), elementSelector => elementSelector.Value.Select(pci => pci.ToPhysicalConnectionInfo()))) // First part is quite expensive as we create the wrapper Feature instances
                {
                    // No need to check if Cabling, because we just retrieved all cabling physically connected equipment
                    if (kvp.Key is T)
                    {
                        IEnumerable<IPhysicalConnectionInfo> phConnToBeAdded = kvp.Value.Where(pci => predicate(pci));
                        // Equipment with no info matching the predicate is left out entirely, not
                        // added with an empty list.
                        if (phConnToBeAdded.Any()) // If we have physical connections that meet the predicate criteria, add the physical connection info here
                        {
                            connectedEquipment.Add(kvp.Key as T, phConnToBeAdded.ToList());
                        }
                    }
                }
            }
            return connectedEquipment;
        }
        #endregion

        #region Commands
        public object InvokeCommand(string commandName, params object[] args)
        {
            bool success = false;

            SFStreetFeature instance = this.featureRef.Target;
            if (instance != null)
            {
                #region Check 'GetExtents' command intended
                // The argument is passed as the first flag of GetExtentsUsingCAD. Z is forced to 0
                // in the result, which is [min, max] in JSON.
                if (commandName == "GetExtents" && args != null && args.Length == 1 && args[0] is bool) // Implement 'GetExtents' command
                {
                    success = true; // The command can be actually fulfilled
                    instance.GetExtentsUsingCAD((bool)args[0], out double minX, out double minY, out double maxX,
                        out double maxY, out _);
                    return JsonConvert.SerializeObject(new Point3DProxy[]{
                            new Point3DProxy(minX, minY, 0),
                            new Point3DProxy(maxX, maxY, 0)
                    });
                }
                #endregion

                #region Check 'GetClickablePoints' command intended
                if (commandName == "GetClickablePoints") // Implement 'GetClickablePoints' command
                {
                    success = true;
                    return JsonConvert.SerializeObject(
                        instance.GeometryTree.FindAllGeometryVertices(
                                instance.GetGeometryMask(GeometryMaskType.ScreenGripVertex))
                            .Select(vertex => new Point3DProxy(vertex.X, vertex.Y, vertex.Z)).ToArray());
                }
                #endregion

                #region Check 'IsGripEditing' command intended
                if (commandName == "IsGripEditing")
                {
                    success = true;
                    return instance.IsGripEditing(engineId);
                }
                #endregion

                #region Check 'SetInternalValue' command intended
                // SetInternalValue looks up by Name, not by BIM tag. The value string is parsed as
                // JSON into the parameter's own type, so strings need quotes.
                if (commandName == "SetInternalValue" && args != null && args.Length == 2 && args[0] is string && args[1] is string)
                {
                    string propertyName = args[0] as string;
                    string valueToSet = args[1] as string;

                    if (String.IsNullOrEmpty(propertyName))
                    {
                        throw new ArgumentNullException(nameof(propertyName));
                    }

                    success = true;
                    // success is set before the lookup, so an unknown name ends in
                    // ArgumentOutOfRangeException, not InvalidOperationException.
                    PRMParameter parameter = instance.RetrieveViewableParameters(out _).FirstOrDefault(param => param.Name.Equals(propertyName));

                    if (parameter == null)
                    {
                        throw new ArgumentOutOfRangeException(nameof(propertyName));
                    }

                    Type propertyType = parameter.GetValueType();
                    object value = JsonConvert.DeserializeObject(valueToSet, propertyType);
                    // Nothing is returned, so the method ends with null. The change is not
                    // committed or redrawn here.
                    parameter.SetValue(value);
                }
                #endregion

                #region Check 'GetInternalValue' command intended
                else if (commandName == "GetInternalValue" && args != null && args.Length == 1 && args[0] is string)
                {
                    string propertyName = args[0] as string;

                    if (String.IsNullOrEmpty(propertyName))
                    {
                        throw new ArgumentNullException(nameof(propertyName));
                    }

                    success = true;
                    PRMParameter parameter = instance.RetrieveViewableParameters(out _).FirstOrDefault(param => param.Name.Equals(propertyName));

                    if (parameter == null)
                    {
                        throw new ArgumentOutOfRangeException(nameof(propertyName));
                    }

                    return JsonConvert.SerializeObject(parameter.GetValue());
                }
                #endregion
                #region Check 'GetInternalProperties' command intended
                else if (commandName == "GetInternalProperties")
                {
                    success = true;
                    return JsonConvert.SerializeObject(
                        instance.RetrieveViewableParameters(out _).Select(param => new {param.Alias, param.Name, Type = param.GetType().Name}).ToArray());
                }
                #endregion
            }

            // An unknown command, wrong arguments or a collected target all end up here as
            // InvalidOperationException.
            if (!success)
            {
                throw new InvalidOperationException();
            }

            return null;
        }
        #endregion

        #region Feature Resolution
        /// <summary>
        /// Wrapper cache keyed first by engine id, then by feature ID. GetFeature fills it, and the
        /// shown code never removes entries, so each engine and feature pair resolves to the same
        /// wrapper for as long as the process lives.
        /// </summary>
        private static Dictionary<Guid, Dictionary<Guid, Feature>> cache = new Dictionary<Guid, Dictionary<Guid, Feature>>();

        /// <summary>
        /// The type resolver 'Function Delegate' to retrieve the wrapper Feature for the given SFStreetFeature object.
        /// This is a convention to map the wrappers to their original instances.
        /// INTERNAL PURPOSES ONLY. DO NOT USE!
        /// </summary>
        internal static Func<Guid, SFStreetFeature, Feature> GetFeature = (engineId, feature) =>
        {
            if (!cache.ContainsKey(engineId))
            {
                cache.Add(engineId, new Dictionary<Guid, Feature>());
            }

            // Returning the cached wrapper keeps identity stable, so the same SFStreetFeature
            // always maps to the same Feature. OfType<T> filters and dictionary keys in the
            // connection queries rely on that.
            if (cache[engineId].TryGetValue(feature.ID, out Feature output))
            {
                return output;
            }

            // The order of these checks matters when one SF type derives from another, because the
            // first match wins. A more specific type must be tested before its base. Anything
            // unmatched falls through to Other.
            if (feature is SFPole)
            {
                output = new Pole(engineId, feature);
            }
            else if (feature is SFSignal)
            {
                output = new Signal(engineId, feature);
            }
            else if (feature is SFCabling)
            {
                output = new Cable(engineId, feature);
            }
            else if (feature is SFDucting)
            {
                output = new Duct(engineId, feature);
            }
            else if (feature is SFDuctBox)
            {
                output = new DuctBox(engineId, feature);
            }
            else if (feature is SFController)
            {
                output = new Controller(engineId, feature);
            }
            else if (feature is SFPushButton)
            {
                output = new PushButton(engineId, feature);
            }
            else if (feature is SFDetectorLoop)
            {
                output = new DetectorLoop(engineId, feature);
            }
            else if (feature is SFLoop)
            {
                output = new Loop(engineId, feature);
            }
            else if (feature is SFIntergreen)
            {
                output = new Intergreen(engineId, feature);
            }
            else if (feature is SFSlot)
            {
                output = new Slot(engineId, feature);
            }
            else if (feature is SFSignalEquipment)
            {
                output = new Equipment(engineId, feature);
            }
            else if (feature is SFRoadMarking)
            {
                output = new RoadMarking(engineId, feature);
            }
            else if (feature is SFLightsCabling)
            {
                // SFLightsCabling gets the same Cable wrapper as SFCabling, so
                // ConnectedTo<Cable>() returns both kinds.
                output = new Cable(engineId, feature);
            }
            else if (feature is SFLightingEquipment)
            {
                output = new LightingEquipment(engineId, feature);
            }
            else if (feature is SFLightingSupplyPoint)
            {
                output = new LightingSupplyPoint(engineId, feature);
            }
            else if (feature is SFLightingDisplayGrid)
            {
                output = new LightingGrid(engineId, feature);
            }
            else if (feature is SFLightingColumn)
            {
                output = new LightingColumn(engineId, feature);
            }
            else if (feature is SFLightingBracket)
            {
                output = new LightingBracket(engineId, feature);
            }
            else if (feature is SFLightingLuminaire)
            {
                output = new LightingLuminaire(engineId, feature);
            }
            else if (feature is SFComplex)
            {
                output = new Complex(engineId, feature);
            }
            else
            {
                output = new Other(engineId, feature);
            }

            // Add throws on a duplicate key. This only happens if the same ID is created twice
            // without hitting the TryGetValue above, for example through concurrent calls, since
            // the dictionary has no locking.
            cache[engineId].Add(feature.ID, output);
            return output;
        };
        #endregion
    }
}
