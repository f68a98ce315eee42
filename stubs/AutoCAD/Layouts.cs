// Stand-in for the AutoCAD .NET dictionaries, layouts and plot settings (Autodesk.AutoCAD.DatabaseServices): DBDictionary, Layout, LayoutManager, PlotSettings, PlotSettingsValidator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Entries by name; enumeration works on a snapshot, so entries may be removed while enumerating.</summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly SortedDictionary<string, ObjectId> entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key) => entries.TryGetValue(key, out var id) && id.IsValid && !id.IsErased;
        public ObjectId GetAt(string key) => Contains(key) ? entries[key] : throw new KeyNotFoundException(key);

        public ObjectId SetAt(string key, DBObject value)
        {
            if (value.ObjectId.IsNull) Database.Add(value, this);
            return entries[key] = value.ObjectId;
        }

        /// <summary>
        /// Returns nothing here; AutoCAD's DBDictionary.Remove returns the ObjectId of the entry it
        /// took out.
        /// </summary>
        public void Remove(string key) => entries.Remove(key);

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            entries.Where(e => e.Value.IsValid && !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Device, media, style sheet and rotation; the paper size and margins are in millimetres whatever the paper units.</summary>
    public class PlotSettings : DBObject
    {
        private static readonly Regex MediaSize = new Regex(@"\((?<w>[\d.]+)_x_(?<h>[\d.]+)_(?<u>MM|Inches|Pixels)\)$");
        private const double Margin = 5.0;

        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "ANSI_A_(8.50_x_11.00_Inches)";
        public string CurrentStyleSheet { get; internal set; } = "";
        public PlotRotation PlotRotation { get; internal set; }
        public PlotPaperUnit PlotPaperUnits => Paper(CanonicalMediaName).Units;
        public Point2d PlotPaperSize => Paper(CanonicalMediaName).Size;
        /// <summary>
        /// Fixed at 5 mm on every side for any device and media; AutoCAD takes the margins from the
        /// plot device's printable area.
        /// </summary>
        public Extents2d PlotPaperMargins => new Extents2d(Margin, Margin, Margin, Margin);

        public void CopyFrom(RXObject source)
        {
            var other = (PlotSettings)source;
            PlotConfigurationName = other.PlotConfigurationName;
            CanonicalMediaName = other.CanonicalMediaName;
            CurrentStyleSheet = other.CurrentStyleSheet;
            PlotRotation = other.PlotRotation;
        }

        internal static (Point2d Size, PlotPaperUnit Units) Paper(string mediaName)
        {
            var match = MediaSize.Match(mediaName ?? "");
            if (!match.Success) throw new ArgumentException("eInvalidInput: unknown media " + mediaName);
            var units = match.Groups["u"].Value == "MM" ? PlotPaperUnit.Millimeters : match.Groups["u"].Value == "Inches" ? PlotPaperUnit.Inches : PlotPaperUnit.Pixels;
            double toMillimetres = units == PlotPaperUnit.Inches ? 25.4 : 1;
            return (new Point2d(double.Parse(match.Groups["w"].Value, CultureInfo.InvariantCulture) * toMillimetres,
                double.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture) * toMillimetres), units);
        }
    }

    public sealed class PlotSettingsValidator
    {
        private PlotSettingsValidator() { }
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public void SetPlotConfigurationName(PlotSettings plotSettings, string plotDeviceName, string mediaName)
        {
            plotSettings.PlotConfigurationName = plotDeviceName;
            if (mediaName != null) SetCanonicalMediaName(plotSettings, mediaName);
        }

        public void SetCanonicalMediaName(PlotSettings plotSettings, string mediaName)
        {
            PlotSettings.Paper(mediaName);
            plotSettings.CanonicalMediaName = mediaName;
        }

        public void SetCurrentStyleSheet(PlotSettings plotSettings, string styleSheetName) => plotSettings.CurrentStyleSheet = styleSheetName;
        public void SetPlotRotation(PlotSettings plotSettings, PlotRotation rotation) => plotSettings.PlotRotation = rotation;
        /// <summary>
        /// Does nothing here; in AutoCAD it reloads the plot device and media lists for the given
        /// settings.
        /// </summary>
        public void RefreshLists(PlotSettings plotSettings) { }
    }

    public class Layout : PlotSettings
    {
        internal Layout(bool modelType) : base(modelType) { }
        public string LayoutName { get; set; }
        public ObjectId BlockTableRecordId { get; internal set; }
        public int TabOrder { get; set; }

        public ObjectIdCollection GetViewports() =>
            new ObjectIdCollection(((BlockTableRecord)BlockTableRecordId.Object).Where(id => id.Object is Viewport).ToArray());
    }

    /// <summary>The layouts of one database ("Model" and "Layout1" to begin with); the current one's block record is the current space.</summary>
    public sealed class LayoutManager
    {
        private readonly Database database;
        private string current = "Model";
        private int tabs;

        internal LayoutManager(Database database)
        {
            this.database = database;
            var modelSpace = new BlockTableRecord { Name = "*Model_Space" };
            database.Add(modelSpace, null);
            AddLayout("Model", modelSpace, true);
            CreateLayout("Layout1");
        }

        public static LayoutManager Current => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.LayoutManager;

        public string CurrentLayout
        {
            get => LayoutExists(current) ? current : "Model";
            set => current = LayoutExists(value) ? ((Layout)GetLayoutId(value).Object).LayoutName : throw new ArgumentException("eKeyNotFound: " + value);
        }

        public bool LayoutExists(string name) => Layouts.Contains(name);

        public ObjectId GetLayoutId(string name) => LayoutExists(name) ? Layouts.GetAt(name) : ObjectId.Null;

        /// <summary>A new paper-space layout with its own block record and one viewport.</summary>
        public ObjectId CreateLayout(string newLayoutName)
        {
            if (LayoutExists(newLayoutName)) throw new ArgumentException("eDuplicateKey: " + newLayoutName);
            var paperSpace = new BlockTableRecord { Name = "*Paper_Space" + tabs };
            database.Add(paperSpace, null);
            var id = AddLayout(newLayoutName, paperSpace, false);
            paperSpace.AppendEntity(new Viewport());
            return id;
        }

        public void DeleteLayout(string layoutName)
        {
            if (string.Equals(layoutName, "Model", StringComparison.OrdinalIgnoreCase) || !LayoutExists(layoutName))
                throw new ArgumentException("eInvalidInput: " + layoutName);
            var layout = (Layout)GetLayoutId(layoutName).Object;
            var paperSpace = (BlockTableRecord)layout.BlockTableRecordId.Object;
            foreach (var id in paperSpace) id.Object.Erase();
            paperSpace.Erase();
            layout.Erase();
            Layouts.Remove(layoutName);
            if (string.Equals(current, layoutName, StringComparison.OrdinalIgnoreCase)) current = "Model";
        }

        private DBDictionary Layouts => (DBDictionary)database.LayoutDictionaryId.Object;

        private ObjectId AddLayout(string name, BlockTableRecord space, bool model)
        {
            var layout = new Layout(model) { LayoutName = name, BlockTableRecordId = space.ObjectId, TabOrder = tabs++ };
            space.LayoutId = Layouts.SetAt(name, layout);
            return space.LayoutId;
        }
    }
}
