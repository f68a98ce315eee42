// Stand-in-only helpers (not part of the AutoCAD API) that do the host application's part: typed input and output, the command table, and listing what a drawing holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace AutoCADStandIn
{
    /// <summary>The host's command line: prompts read Input, messages go to Output; both settable by tests.</summary>
    public static class Host
    {
        public static TextReader Input { get; set; } = Console.In;
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>Every status-bar bubble shown, in order.</summary>
        public static List<TrayItemBubbleWindow> Bubbles { get; } = new List<TrayItemBubbleWindow>();

        /// <summary>Writes the message on a new line and reads the next line (null at the end of input); a line not typed at a terminal is echoed.</summary>
        internal static string Prompt(string message)
        {
            Output.Write(message.StartsWith("\n") ? message : "\n" + message);
            string line = Input.ReadLine();
            if (line != null && (Input != Console.In || Console.IsInputRedirected)) Output.Write(message.EndsWith(" ") ? line : " " + line);
            return line;
        }

        /// <summary>
        /// Reads command names from Input until it ends and runs each; an exception escaping a command is
        /// printed with its type and message. After each command the entities it added are listed.
        /// </summary>
        public static void Run(CommandTable commands)
        {
            string line;
            while ((line = Prompt("\nCommand: ")) != null)
            {
                string name = line.Trim();
                if (name.Length == 0) continue;
                var database = Application.DocumentManager.MdiActiveDocument?.Database;
                var before = new HashSet<Entity>(database == null ? new List<Entity>() : DrawingContents.Entities(database));
                try
                {
                    if (!commands.Run(name)) Output.Write($"\nUnknown command \"{name.ToUpperInvariant()}\".");
                }
                catch (System.Exception e)
                {
                    Output.Write($"\n{e.GetType().FullName}: {e.Message}");
                }
                Output.WriteLine();
                if (database == null) continue;
                foreach (var entity in DrawingContents.Entities(database).Where(e => !before.Contains(e)))
                    foreach (var text in DrawingContents.Describe(entity)) Output.WriteLine(text);
            }
            Output.WriteLine();
        }
    }

    /// <summary>The [CommandMethod]s of an assembly by command name, case-insensitively; one instance per class for instance methods.</summary>
    public sealed class CommandTable
    {
        private readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public CommandTable(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    foreach (var attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                        commands[attribute.GlobalName] = method;
        }

        public IEnumerable<string> Names => commands.Keys;

        /// <summary>Runs the named command; false when there is none. Exceptions from the command propagate.</summary>
        public bool Run(string name)
        {
            if (!commands.TryGetValue(name, out var method)) return false;
            try
            {
                object target = null;
                if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out target))
                    instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return true;
        }
    }

    /// <summary>Lists and describes the entities of a drawing.</summary>
    public static class DrawingContents
    {
        /// <summary>Every entity in model space and the layouts, in the order added; erased ones are left out.</summary>
        public static List<Entity> Entities(Database database) =>
            database.Objects.OfType<Entity>().Where(e => !e.IsErased && e.OwnerId.IsValid && !e.OwnerId.IsErased).ToList();

        public static string DxfName(Entity entity)
        {
            switch (entity)
            {
                case Line _: return "LINE";
                case Circle _: return "CIRCLE";
                case DBText _: return "TEXT";
                case Table _: return "ACAD_TABLE";
                case Viewport _: return "VIEWPORT";
                default: return "INSERT";
            }
        }

        /// <summary>One line: kind, layout (when not model space), layer, colour, geometry and text; a table adds its rows, merges and cell colours.</summary>
        public static IEnumerable<string> Describe(Entity entity)
        {
            var layout = (entity.OwnerId.Object as BlockTableRecord)?.LayoutId.Object as Layout;
            string head = entity.GetType().Name + (entity.Visible ? "" : " (hidden)")
                + (layout == null || layout.ModelType ? "" : $" [{layout.LayoutName}]")
                + $" layer {entity.Layer}" + (entity.Color.IsByLayer ? "" : $" colour {entity.Color}");
            switch (entity)
            {
                case Line line:
                    yield return $"{head} {P(line.StartPoint)}-{P(line.EndPoint)}";
                    break;
                case Circle circle:
                    yield return $"{head} centre {P(circle.Center)} radius {N(circle.Radius)}";
                    break;
                case DBText text:
                    var at = text.Justify == AttachmentPoint.BaseLeft ? text.Position : text.AlignmentPoint;
                    yield return $"{head} \"{text.TextString}\" at {P(at)} height {N(text.Height)}" + (text.Rotation == 0 ? "" : $" rotated {N(text.Rotation * 180 / Math.PI)}");
                    break;
                case Table table:
                    yield return $"{head} at {P(table.Position)} {table.Rows.Count} rows x {table.Columns.Count} columns";
                    for (int row = 0; row < table.Rows.Count; row++)
                        yield return $"  row {row}: " + string.Join(" | ", Enumerable.Range(0, table.Columns.Count).Select(column => table.Cells[row, column].TextString));
                    foreach (var m in table.MergedRanges)
                        yield return $"  merged rows {m[0]}-{m[2]} columns {m[1]}-{m[3]}";
                    for (int row = 0; row < table.Rows.Count; row++)
                        for (int column = 0; column < table.Columns.Count; column++)
                            if (table.Cells[row, column].BackgroundColor != null)
                                yield return $"  background row {row} column {column}: {table.Cells[row, column].BackgroundColor}";
                    break;
                default:
                    yield return head;
                    break;
            }
        }

        private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        private static string P(Point3d point) => $"({N(point.X)},{N(point.Y)})";
    }
}
