// Stand-in for the AutoCAD .NET command-line editor (Autodesk.AutoCAD.EditorInput): prompts answered from AutoCADStandIn.Host.Input, messages to Host.Output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCADStandIn;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class KeywordCollection
    {
        private readonly List<string> keywords = new List<string>();
        public string Default { get; set; }
        public void Add(string globalName) => keywords.Add(globalName);
        internal IEnumerable<string> Names => keywords;
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = null) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId = default) : base(status) { ObjectId = objectId; }
        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value; }
        public TypedValue[] GetFilter() => values;
    }

    /// <summary>
    /// The command line of one document. Each prompt writes its message to Host.Output and reads the
    /// next line of Host.Input; an empty line or the end of input cancels (a keyword prompt takes its default on an empty line).
    /// </summary>
    public sealed class Editor
    {
        private readonly Document document;
        internal Editor(Document document) { this.document = document; }

        public Document Document => document;
        /// <summary>
        /// This is always the world system here. AutoCAD returns the current UCS.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        /// <summary>Formats only when arguments are given, so a message holding braces prints as it is.</summary>
        public void WriteMessage(string message, params object[] parameter) =>
            Host.Output.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>Answer: one CAD handle (a decimal number).</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            string line = Host.Prompt(options.Message);
            if (string.IsNullOrWhiteSpace(line)) return new PromptEntityResult(PromptStatus.Cancel);
            // The handle is not checked against the drawing, so the id may name no object. AutoCAD
            // returns only an existing entity that was picked.
            return long.TryParse(line.Trim(), out long handle) && handle != 0
                ? new PromptEntityResult(PromptStatus.OK, new ObjectId(document.Database, handle))
                : new PromptEntityResult(PromptStatus.Error);
        }

        /// <summary>Answer: CAD handles separated by spaces.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string line = Host.Prompt(options.MessageForAdding ?? "\nSelect objects:");
            if (string.IsNullOrWhiteSpace(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var handles = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(text => long.TryParse(text, out long handle) ? handle : 0).ToList();
            if (handles.Contains(0)) return new PromptSelectionResult(PromptStatus.Error, null);
            // The handles are not checked and duplicates are kept. AutoCAD selects only existing
            // entities, each one once.
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(handles.Select(h => new ObjectId(document.Database, h)).ToArray()));
        }

        /// <summary>Answer: "x,y" or "x,y,z".</summary>
        public PromptPointResult GetPoint(string message)
        {
            string line = Host.Prompt(message);
            if (string.IsNullOrWhiteSpace(line)) return new PromptPointResult(PromptStatus.Cancel);
            var numbers = line.Split(',').Select(text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : double.NaN).ToList();
            if (numbers.Count < 2 || numbers.Count > 3 || numbers.Any(double.IsNaN)) return new PromptPointResult(PromptStatus.Error);
            return new PromptPointResult(PromptStatus.OK, new Point3d(numbers[0], numbers[1], numbers.Count == 3 ? numbers[2] : 0));
        }

        /// <summary>Answer: a keyword (any case, or an unambiguous start of one); an empty line takes the default.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var keywords = options.Keywords;
            string line = Host.Prompt($"{options.Message} [{string.Join("/", keywords.Names)}]{(keywords.Default == null ? "" : $" <{keywords.Default}>")}: ");
            if (line == null) return new PromptResult(PromptStatus.Cancel);
            line = line.Trim();
            if (line.Length == 0) return keywords.Default == null ? new PromptResult(PromptStatus.None) : new PromptResult(PromptStatus.OK, keywords.Default);
            var matches = keywords.Names.Where(k => k.Equals(line, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) matches = keywords.Names.Where(k => k.StartsWith(line, StringComparison.OrdinalIgnoreCase)).ToList();
            return matches.Count == 1 ? new PromptResult(PromptStatus.OK, matches[0]) : new PromptResult(PromptStatus.Error);
        }

        /// <summary>Every entity of the drawing that matches each filter value: entity type (DXF 0) and layer (DXF 8).</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var found = DrawingContents.Entities(document.Database).Where(e => filter.GetFilter().All(v => Matches(e, v))).Select(e => e.ObjectId).ToArray();
            return found.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(found));
        }

        private static bool Matches(Entity entity, TypedValue value)
        {
            switch ((DxfCode)value.TypeCode)
            {
                case DxfCode.Start: return string.Equals(DrawingContents.DxfName(entity), value.Value.ToString(), StringComparison.OrdinalIgnoreCase);
                case DxfCode.LayerName: return string.Equals(entity.Layer, value.Value.ToString(), StringComparison.OrdinalIgnoreCase);
                default: throw new NotSupportedException("Selection filter code " + value.TypeCode);
            }
        }
    }
}
