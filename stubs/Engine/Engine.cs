// Stand-in for BrateLio.StreetFeatureEngineDomain.SFEngine: the process-wide engine manager and an
// in-memory street-feature engine (ordered feature store, CAD handles, styles, labels, templates).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrateLio.KTS_SpatialObjects;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using KTS_FrameworkTools.Types;

namespace BrateLio.StreetFeatureEngineDomain.SFEngine
{
    public class StreetFeatureEngineManager
    {
        private readonly List<StreetFeatureEngine> engines = new List<StreetFeatureEngine>();

        private StreetFeatureEngineManager() { }

        public static StreetFeatureEngineManager Instance { get; } = new StreetFeatureEngineManager();

        /// <summary>The engine of the drawing the CAD user interface has open; null when none.</summary>
        public StreetFeatureEngine UserInterfaceCurrentEngine { get; private set; }

        /// <summary>Null for an unknown or closed engine.</summary>
        public StreetFeatureEngine GetEngineByID(Guid id) => engines.FirstOrDefault(engine => engine.SFE_Guid_ID == id);

        /// <summary>Registers the engine and makes it the one the user interface has open.</summary>
        public void Open(StreetFeatureEngine engine)
        {
            if (!engines.Contains(engine))
            {
                engines.Add(engine);
            }
            UserInterfaceCurrentEngine = engine;
        }

        /// <summary>Unregisters the engine; when it was open in the user interface, none is.</summary>
        public void Close(StreetFeatureEngine engine)
        {
            engines.Remove(engine);
            if (UserInterfaceCurrentEngine == engine)
            {
                UserInterfaceCurrentEngine = null;
            }
        }
    }

    /// <summary>The features in insertion order.</summary>
    public class SFFeatureStore
    {
        internal List<SFStreetFeature> Items { get; } = new List<SFStreetFeature>();

        public IEnumerable<SFStreetFeature> Values => Items.AsReadOnly();
    }

    /// <summary>The CAD side of an engine: which drawing handles show which feature, and grip editing.</summary>
    public class GEDIUserInteraction
    {
        private readonly Dictionary<long, Guid> handles = new Dictionary<long, Guid>();

        /// <summary>The feature whose grips the user is dragging; Guid.Empty when none.</summary>
        public Guid GripEditedFeatureID { get; set; }

        public bool GetSFIDFromHandle(long handle, ref Guid featureId)
        {
            if (!handles.TryGetValue(handle, out Guid id))
            {
                return false;
            }
            featureId = id;
            return true;
        }

        internal void Register(long handle, Guid featureId) => handles.Add(handle, featureId);

        /// <summary>The feature's first registered handle; 0 when it has none.</summary>
        internal long GetHandle(Guid featureId) => handles.FirstOrDefault(kvp => kvp.Value == featureId).Key;
    }

    public class StreetFeatureEngine
    {
        public Guid SFE_Guid_ID { get; } = Guid.NewGuid();
        public SFFeatureStore StreetFeaturesStore { get; } = new SFFeatureStore();
        public Guid LastInsertedFeatureID { get; private set; }
        public GEDIUserInteraction GEDI_UserInteraction { get; } = new GEDIUserInteraction();
        public Dictionary<Guid, SFEntityStyle> EntityStyleStore { get; } = new Dictionary<Guid, SFEntityStyle>();
        public List<SFDataAnnotation> Annotations { get; } = new List<SFDataAnnotation>();
        /// <summary>Tags of the attributes a data export writes, as set by TryLoadDataExportTemplate.</summary>
        public List<string> DataExportAttributes { get; } = new List<string>();
        public int RedrawCount { get; private set; }

        /// <summary>Stores the feature, shown in the drawing under the given handles.</summary>
        public void AddFeature(SFStreetFeature feature, params long[] handles)
        {
            feature.StreetFeatureEngine = this;
            StreetFeaturesStore.Items.Add(feature);
            foreach (long handle in handles)
            {
                GEDI_UserInteraction.Register(handle, feature.ID);
            }
            if (!feature.IsClone)
            {
                LastInsertedFeatureID = feature.ID;
            }
        }

        public bool HasFeature(Guid featureId) => StreetFeaturesStore.Items.Any(f => f.ID == featureId);

        /// <summary>The feature with that id, the original before any clone sharing it; null when none.</summary>
        public SFStreetFeature getStreetFeature(Guid featureId) =>
            StreetFeaturesStore.Items.Where(f => f.ID == featureId).OrderBy(f => f.IsClone).FirstOrDefault();

        /// <summary>A feature has one geometry: it is the closest when it has any vertex.</summary>
        public void GetClosestGeometryIdAtPoint(Guid featureId, Vertex point, ref Guid geometryId)
        {
            var geometry = getStreetFeature(featureId)?.GeometryTree;
            if (geometry != null && geometry.FindAllGeometryVertices(GeometryMaskType.Position).Any())
            {
                geometryId = geometry.ID;
            }
        }

        /// <summary>Adds a label showing the feature's custom descriptor for expression; false for an unknown feature or geometry.</summary>
        public bool TryCreateDataAnnotation(Guid featureId, Guid supportingGeometryId, Vertex selectedPoint, Vertex insertionPoint, bool withDynamicLabel, string expression)
        {
            var feature = getStreetFeature(featureId);
            if (feature == null || feature.GeometryID != supportingGeometryId)
            {
                return false;
            }
            Annotations.Add(new SFDataAnnotation(feature, supportingGeometryId, selectedPoint, insertionPoint, withDynamicLabel, expression));
            return true;
        }

        /// <summary>
        /// Reads attribute tags, one a line, into DataExportAttributes: false replaces the existing
        /// ones, true or null (the default) adds to them. False when the file cannot be read.
        /// </summary>
        public bool TryLoadDataExportTemplate(string fullPath, bool? keepExistingAttributes)
        {
            if (!File.Exists(fullPath))
            {
                return false;
            }
            var tags = File.ReadAllLines(fullPath).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            if (keepExistingAttributes == false)
            {
                DataExportAttributes.Clear();
            }
            DataExportAttributes.AddRange(tags.Except(DataExportAttributes));
            return true;
        }

        /// <summary>The stored style (a copy when clone is true); null when missing.</summary>
        public SFEntityStyle GetEntityStyle(Guid id, bool clone) =>
            EntityStyleStore.TryGetValue(id, out var style) ? (clone ? style.Copy() : style) : null;

        /// <summary>Updates the feature's labels, clears its dirty flag and redraws it.</summary>
        public void RefreshAndRedraw(SFStreetFeature feature)
        {
            RefreshAnnotations(feature);
            feature.IsDirty = false;
            RedrawCount++;
        }

        internal void RefreshAnnotations(SFStreetFeature feature)
        {
            foreach (var annotation in Annotations.Where(a => a.IsDynamic && a.FeatureID == feature.ID))
            {
                annotation.Text = feature.GetCustomDescriptor(annotation.Expression);
            }
        }
    }
}
