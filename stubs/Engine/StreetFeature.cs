// Stand-in for the engine's feature model: BrateLio.StreetFeatureEngineDomain.StreetFeature (features
// and their kinds, attributes, connectors, physical connections, louvres), .GroupAssociations,
// .Extensions, .Command and the data annotations of the domain's root namespace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain.GroupAssociations;
using BrateLio.StreetFeatureEngineDomain.SFEngine;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using BrateLio.StreetFeatureEngineDomain.StreetFeatureGeometry;
using KSS_Parameters.Parameters;
using KTS_FrameworkTools.Types;

namespace BrateLio.StreetFeatureEngineDomain
{
    /// <summary>A label on a feature's geometry. A dynamic label's text follows the feature's values.</summary>
    public class SFDataAnnotation
    {
        internal SFDataAnnotation(SFStreetFeature feature, Guid geometryId, Vertex selectedPoint, Vertex insertionPoint, bool isDynamic, string expression)
        {
            FeatureID = feature.ID;
            GeometryID = geometryId;
            SelectedPoint = selectedPoint;
            InsertionPoint = insertionPoint;
            IsDynamic = isDynamic;
            Expression = expression;
            Text = feature.GetCustomDescriptor(expression);
        }

        public Guid FeatureID { get; }
        public Guid GeometryID { get; }
        public Vertex SelectedPoint { get; }
        public Vertex InsertionPoint { get; }
        public bool IsDynamic { get; }
        public string Expression { get; }
        public string Text { get; internal set; }
    }
}

namespace BrateLio.StreetFeatureEngineDomain.Command
{
    /// <summary>Nothing here is used by the framework; the namespace is imported only.</summary>
    internal static class NamespaceMarker { }
}

namespace BrateLio.StreetFeatureEngineDomain.Extensions
{
    public static class SFStreetFeatureExtensions
    {
        /// <summary>The point the feature was placed at; null for a feature placed without one.</summary>
        public static Vertex BasePoint(this SFStreetFeature feature) => feature.InsertionPoint;
    }
}

namespace BrateLio.StreetFeatureEngineDomain.GroupAssociations
{
    /// <summary>
    /// One group connection: the owner's connector holds the member. The same object is in the
    /// owner's ChildConnections and the member's ParentConnections.
    /// </summary>
    public class GroupMemberAssoc
    {
        internal GroupMemberAssoc(SFStreetFeature owner, SFStreetFeature member, SFConnector connector)
        {
            GroupOwner = owner;
            GroupMember = member;
            OwnersConnector = connector;
        }

        public SFStreetFeature GroupOwner { get; }
        public SFStreetFeature GroupMember { get; }
        public SFConnector OwnersConnector { get; }
        public Guid OwnersID => GroupOwner.ID;
        public Guid ConnectedObjectID => GroupMember.ID;

        /// <summary>Both ends are alive in an open engine and the connector has a position.</summary>
        public bool IsOK() => GroupOwner.IsAlive && GroupMember.IsAlive && OwnersConnector?.Position != null;
    }

    public class GroupConnections
    {
        public List<GroupMemberAssoc> Associations { get; } = new List<GroupMemberAssoc>();
    }
}

namespace BrateLio.StreetFeatureEngineDomain.StreetFeature
{
    [Flags]
    public enum Direction { In = 1, Out = 2, TwoWay = In | Out }

    /// <summary>Values of the USE_CUSTOM_DESCRIPTOR parameter.</summary>
    public enum CustomDescriptorUsage { UseDefaultNameOnly, UseBoth, UseCustomDescriptorOnly }

    /// <summary>User data shown in the UI; always a string value.</summary>
    public class SFAttribute
    {
        public SFAttribute(string tag, string alias, string value)
        {
            PRMContent = new PRMStringParameter { Name = tag, Alias = alias, BIMTag = tag, Value = value };
        }

        public PRMStringParameter PRMContent { get; }
    }

    public class SFConnector
    {
        public SFConnector(Vertex position, bool isBiDir)
        {
            Position = position;
            IsBiDir = isBiDir;
        }

        public Vertex Position { get; }
        public bool IsBiDir { get; }
    }

    /// <summary>One side of a physical link; the other feature holds the mirror.</summary>
    public class PhysicalConnectionInfo
    {
        public PhysicalConnectionInfo(Guid connectedObjectID, string connectionTag, int connectedObjectsVertexIndex, int vertexIndex, Direction connectionDirection)
        {
            ConnectedObjectID = connectedObjectID;
            ConnectionTag = connectionTag;
            ConnectedObjectsVertexIndex = connectedObjectsVertexIndex;
            VertexIndex = vertexIndex;
            ConnectionDirection = connectionDirection;
        }

        public Guid ConnectedObjectID { get; }
        public string ConnectionTag { get; }
        public int ConnectedObjectsVertexIndex { get; }
        public int VertexIndex { get; }
        public Direction ConnectionDirection { get; }

        /// <summary>The same link seen from the connected object: indices swapped, In and Out swapped.</summary>
        internal PhysicalConnectionInfo MirrorFor(Guid ownerId) => new PhysicalConnectionInfo(ownerId, ConnectionTag, VertexIndex, ConnectedObjectsVertexIndex,
            ConnectionDirection == Direction.In ? Direction.Out : ConnectionDirection == Direction.Out ? Direction.In : ConnectionDirection);

        internal bool SameAs(PhysicalConnectionInfo other) => ConnectedObjectID == other.ConnectedObjectID && ConnectionTag == other.ConnectionTag &&
            ConnectedObjectsVertexIndex == other.ConnectedObjectsVertexIndex && VertexIndex == other.VertexIndex && ConnectionDirection == other.ConnectionDirection;
    }

    public class SFStreetFeature
    {
        private readonly List<PhysicalConnectionInfo> physicalConnections = new List<PhysicalConnectionInfo>();

        public Guid ID { get; } = Guid.NewGuid();
        public Guid RID { get; } = Guid.NewGuid();
        public string Alias { get; set; }
        public bool IsClone { get; set; }
        public Vertex InsertionPoint { get; set; }
        public SFGeometry GeometryTree { get; set; } = new SFGeometry();
        public Guid GeometryID => GeometryTree.ID;
        public StreetFeatureEngine StreetFeatureEngine { get; internal set; }
        public List<SFAttribute> Attributes { get; } = new List<SFAttribute>();
        public List<PRMParameter> Parameters { get; } = new List<PRMParameter>();
        public GroupConnections ChildConnections { get; } = new GroupConnections();
        public GroupConnections ParentConnections { get; } = new GroupConnections();
        public string CustomDescriptorExpression { get; set; }
        public bool IsDirty { get; internal set; }
        /// <summary>Names of the parameters changed through OnPropertyChanged, in order.</summary>
        public List<string> ChangedProperties { get; } = new List<string>();

        internal bool IsAlive => StreetFeatureEngine != null && StreetFeatureEngineManager.Instance.GetEngineByID(StreetFeatureEngine.SFE_Guid_ID) != null;
        internal bool IsCabling => this is SFCabling || this is SFLightsCabling;

        public long GetCADHandle(Guid engineId) => StreetFeatureEngineManager.Instance.GetEngineByID(engineId)?.GEDI_UserInteraction.GetHandle(ID) ?? 0;

        public bool IsGripEditing(Guid engineId) => StreetFeatureEngineManager.Instance.GetEngineByID(engineId)?.GEDI_UserInteraction.GripEditedFeatureID == ID;

        public IEnumerable<SFAttribute> RetrieveViewableAttributes() => Attributes.ToList();

        /// <summary>The parameters with, for each, its group path (all sit in the feature's own group).</summary>
        public IEnumerable<PRMParameter> RetrieveViewableParameters(out Dictionary<Guid, Guid[]> mapping)
        {
            mapping = Parameters.ToDictionary(p => p.RuntimeID, p => new[] { RID });
            return Parameters.ToList();
        }

        /// <summary>Linked features, breadth first over valid group connections (both ways) and physical connections.</summary>
        public IEnumerable<SFStreetFeature> GetConnectedFeaturesOfType(Type type, bool exactTypeOnly, bool directlyOnly = false)
        {
            var found = new List<SFStreetFeature>();
            var seen = new HashSet<SFStreetFeature> { this };
            var queue = new Queue<SFStreetFeature>(new[] { this });
            while (queue.Count > 0)
            {
                foreach (var next in queue.Dequeue().Neighbours().Where(seen.Add))
                {
                    found.Add(next);
                    if (!directlyOnly)
                    {
                        queue.Enqueue(next);
                    }
                }
            }
            return found.Where(f => exactTypeOnly ? f.GetType() == type : type.IsInstanceOfType(f)).ToList();
        }

        private IEnumerable<SFStreetFeature> Neighbours() =>
            ChildConnections.Associations.Where(a => a.IsOK()).Select(a => a.GroupMember)
                .Concat(ParentConnections.Associations.Where(a => a.IsOK()).Select(a => a.GroupOwner))
                .Concat(physicalConnections.Select(pci => Resolve(pci.ConnectedObjectID)).Where(f => f != null));

        private SFStreetFeature Resolve(Guid id) => StreetFeatureEngine?.getStreetFeature(id);

        /// <summary>Makes this feature the owner of a group connection holding member at position.</summary>
        public GroupMemberAssoc AddGroupMember(SFStreetFeature member, Vertex position, bool isBiDir)
        {
            var assoc = new GroupMemberAssoc(this, member, new SFConnector(position, isBiDir));
            ChildConnections.Associations.Add(assoc);
            member.ParentConnections.Associations.Add(assoc);
            return assoc;
        }

        public void MarkAsDirty() => IsDirty = true;

        /// <summary>A committed change: recorded, the feature marked dirty, labels that show it updated.</summary>
        public void OnPropertyChanged(string name, PRMChangeFlags flags)
        {
            ChangedProperties.Add(name);
            MarkAsDirty();
            if ((flags & PRMChangeFlags.UpdateLabels) != 0)
            {
                StreetFeatureEngine?.RefreshAnnotations(this);
            }
        }

        /// <summary>
        /// Fills each {{TOKEN}} with the value of the attribute or parameter whose tag, name or alias
        /// is TOKEN ("" when none); other text is kept. An empty expression means the stored
        /// expression, or the alias when none is stored.
        /// </summary>
        public string GetCustomDescriptor(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                expression = CustomDescriptorExpression;
            }
            if (string.IsNullOrEmpty(expression))
            {
                return Alias ?? "";
            }
            return Regex.Replace(expression, @"\{\{(.*?)\}\}", match =>
            {
                var token = match.Groups[1].Value.Trim();
                var source = Attributes.Select(a => (PRMParameter)a.PRMContent).Concat(Parameters)
                    .FirstOrDefault(p => p.BIMTag == token || p.Name == token || p.Alias == token);
                return Convert.ToString(source?.ValueObject, CultureInfo.InvariantCulture);
            });
        }

        /// <summary>Links both ways; false for no other feature, this feature itself, or an identical existing link.</summary>
        public bool AddPhysicalConnectionWithEquipmentBothWays(SFStreetFeature other, string connectionTag = "", int connectedObjectVertexIndex = -1, int vertexIndex = -1, Direction connectionDirection = Direction.TwoWay)
        {
            if (other == null || other == this)
            {
                return false;
            }
            var pci = new PhysicalConnectionInfo(other.ID, connectionTag, connectedObjectVertexIndex, vertexIndex, connectionDirection);
            if (physicalConnections.Any(p => p.SameAs(pci)))
            {
                return false;
            }
            physicalConnections.Add(pci);
            other.physicalConnections.Add(pci.MirrorFor(ID));
            return true;
        }

        public bool HasPhysicalConnectionWithEquipment(Predicate<PhysicalConnectionInfo> match) => physicalConnections.Exists(match);

        /// <summary>Removes the matching links here and their mirrors on the other features.</summary>
        public bool RemovePhysicalConnectionWithEquipment(Predicate<PhysicalConnectionInfo> match)
        {
            var removed = physicalConnections.FindAll(match);
            foreach (var pci in removed)
            {
                physicalConnections.Remove(pci);
                var mirror = pci.MirrorFor(ID);
                Resolve(pci.ConnectedObjectID)?.physicalConnections.RemoveAll(p => p.SameAs(mirror));
            }
            return removed.Count > 0;
        }

        /// <summary>
        /// Every feature linked physically to this one with the links that tie it here and, through
        /// cabling, the features at the other ends of linked cables with the cable's links to them.
        /// </summary>
        public Dictionary<T, List<PhysicalConnectionInfo>> GetPhysicallyConnectedEquipment<T>(Predicate<PhysicalConnectionInfo> match, bool throughCabling) where T : SFStreetFeature
        {
            var result = new Dictionary<T, List<PhysicalConnectionInfo>>();
            void Add(SFStreetFeature feature, PhysicalConnectionInfo pci)
            {
                if (feature is T key && feature != this && match(pci))
                {
                    if (!result.TryGetValue(key, out var list))
                    {
                        result.Add(key, list = new List<PhysicalConnectionInfo>());
                    }
                    list.Add(pci);
                }
            }
            foreach (var pci in physicalConnections)
            {
                var other = Resolve(pci.ConnectedObjectID);
                if (other == null)
                {
                    continue;
                }
                Add(other, pci);
                if (throughCabling && other.IsCabling)
                {
                    foreach (var far in other.physicalConnections)
                    {
                        var end = other.Resolve(far.ConnectedObjectID);
                        if (end != null)
                        {
                            Add(end, far);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>XY bounding box of the geometry (and of this feature's labels when asked); valid is false when there is nothing.</summary>
        public void GetExtentsUsingCAD(bool includeAnnotations, out double minX, out double minY, out double maxX, out double maxY, out bool valid)
        {
            var points = GeometryTree.FindAllGeometryVertices(GeometryMaskType.Position).ToList();
            if (includeAnnotations && StreetFeatureEngine != null)
            {
                points.AddRange(StreetFeatureEngine.Annotations.Where(a => a.FeatureID == ID).Select(a => a.InsertionPoint));
            }
            valid = points.Count > 0;
            minX = valid ? points.Min(v => v.X) : 0;
            minY = valid ? points.Min(v => v.Y) : 0;
            maxX = valid ? points.Max(v => v.X) : 0;
            maxY = valid ? points.Max(v => v.Y) : 0;
        }

        public GeometryMaskType GetGeometryMask(GeometryMaskType type) => type;
    }

    public class SFPole : SFStreetFeature
    {
        /// <summary>The cables physically linked to this pole, with their links.</summary>
        public IEnumerable<KeyValuePair<SFStreetFeature, List<PhysicalConnectionInfo>>> GetConnectedCables() =>
            GetPhysicallyConnectedEquipment<SFStreetFeature>(pci => true, false).Where(kvp => kvp.Key.IsCabling);
    }

    public class SFLouvre
    {
        public SFLouvre(string louvreType) { LouvreType = louvreType; }

        public string LouvreType { get; }
    }

    public class SFLouvreConnections
    {
        internal List<SFLouvre> Louvres { get; } = new List<SFLouvre>();

        public int Count => Louvres.Count;
        public IEnumerable<SFLouvre> AllConnections => Louvres;
    }

    public class SFLouvreSet
    {
        public SFLouvreConnections ActiveConnections { get; } = new SFLouvreConnections();
    }

    public class SFSignal : SFStreetFeature
    {
        /// <summary>Null until a louvre is attached.</summary>
        public SFLouvreSet Louvres { get; private set; }

        public void AttachLouvre(string louvreType) => (Louvres ?? (Louvres = new SFLouvreSet())).ActiveConnections.Louvres.Add(new SFLouvre(louvreType));

        public string GetLouvreType(SFLouvre louvre) => louvre?.LouvreType ?? "";
    }

    public class SFCabling : SFStreetFeature { }
    public class SFDucting : SFStreetFeature { }
    public class SFDuctBox : SFStreetFeature { }
    public class SFController : SFStreetFeature { }
    public class SFPushButton : SFStreetFeature { }
    public class SFDetectorLoop : SFStreetFeature { }
    public class SFLoop : SFStreetFeature { }
    public class SFIntergreen : SFStreetFeature { }
    public class SFSlot : SFStreetFeature { }
    public class SFSignalEquipment : SFStreetFeature { }
    public class SFRoadMarking : SFStreetFeature { }
    public class SFLightsCabling : SFStreetFeature { }
    public class SFLightingEquipment : SFStreetFeature { }
    public class SFLightingSupplyPoint : SFStreetFeature { }
    public class SFLightingDisplayGrid : SFStreetFeature { }
    public class SFLightingColumn : SFStreetFeature { }
    public class SFLightingBracket : SFStreetFeature { }
    public class SFLightingLuminaire : SFStreetFeature { }
    public class SFComplex : SFStreetFeature { }
}
