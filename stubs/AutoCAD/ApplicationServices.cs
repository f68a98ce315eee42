// Stand-in for the AutoCAD .NET application services (Autodesk.AutoCAD.ApplicationServices and its Core): the two Application classes, documents, system variables, modal dialogs.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AutoCADStandIn;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>What both Application classes share: one document collection, one set of system variables, one status bar.</summary>
    internal static class Session
    {
        internal static readonly DocumentCollection Documents = new DocumentCollection();
        internal static readonly Windows.StatusBar StatusBar = new Windows.StatusBar();
        internal static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CLAYER"] = "0",
            ["ELEVATION"] = 0.0
        };
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Session.Documents;
        public static Windows.StatusBar StatusBar => Session.StatusBar;
        public static object GetSystemVariable(string name) => Session.Variables[name];
        public static void SetSystemVariable(string name, object value) => Session.Variables[name] = value;

        /// <summary>
        /// Shows the form modally. Once it is shown, its title and its controls' texts go to Host.Output,
        /// and the next line of Host.Input (read on a background thread) clicks its accept button, or closes it.
        /// </summary>
        public static DialogResult ShowModalDialog(Form formToShow)
        {
            formToShow.Shown += (sender, e) =>
            {
                Host.Output.WriteLine();
                Host.Output.WriteLine("[" + formToShow.Text + "]");
                WriteTexts(formToShow.Controls);
                new Thread(() =>
                {
                    Host.Input.ReadLine();
                    try
                    {
                        formToShow.BeginInvoke(new Action(() =>
                        {
                            if (formToShow.AcceptButton != null) formToShow.AcceptButton.PerformClick();
                            else formToShow.Close();
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                        // The form was closed before the line came.
                    }
                }) { IsBackground = true }.Start();
            };
            return formToShow.ShowDialog();
        }

        private static void WriteTexts(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                if (!string.IsNullOrEmpty(control.Text)) Host.Output.WriteLine("  " + control.Text);
                WriteTexts(control.Controls);
            }
        }
    }

    public sealed class DocumentCollection
    {
        internal DocumentCollection() { }

        public Document MdiActiveDocument { get; set; }

        /// <summary>Opens a new, empty drawing named by the path and makes it the active document.</summary>
        public Document Open(string fileName) => MdiActiveDocument = new Document(fileName);
    }

    public sealed class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Session.Documents;
        public static object GetSystemVariable(string name) => Session.Variables[name];
        public static void SetSystemVariable(string name, object value) => Session.Variables[name] = value;
    }
}
