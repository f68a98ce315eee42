using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoCADStandIn;
using BrateLio.StreetFeatureEngineDomain.SFEngine;
using EngineStandIn;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Tools;

namespace Tests.Plugin
{
    /// <summary>
    /// Drives the plug-in's commands through the host's command table on a drawing file, with scripted
    /// answers, behind the licence (the plug-in and this assembly marked as checked) unless a test says otherwise.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly Assembly Plugin = typeof(SignalsInteractionDemo.Commands).Assembly;
        private static readonly CommandTable Commands = new CommandTable(Plugin);
        protected readonly StreetFeatureEngine Engine;

        protected HostTest(string drawing)
        {
            Licensed(true);
            Engine = DrawingFile.Load(DataPath(drawing));
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Open(drawing);
            Host.Bubbles.Clear();
        }

        public static string DataPath(string name) => Path.Combine(Path.GetDirectoryName(new Uri(typeof(HostTest).Assembly.CodeBase).LocalPath), "data", name);

        /// <summary>Marks or unmarks the plug-in as licence-checked, as only a test may.</summary>
        protected static void Licensed(bool marked)
        {
            var list = (List<string>)typeof(LicenceManager).GetField("authenticatedAssemblies", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var names = new[] { Plugin.FullName, typeof(HostTest).Assembly.FullName };
            list.RemoveAll(names.Contains);
            if (marked)
            {
                list.AddRange(names);
            }
        }

        protected static Feature F(long handle) => new Interaction().GetAllFeatures(new[] { handle }).Single();

        /// <summary>Reads a string property back from the drawing.</summary>
        protected static string Get(long handle, string tag)
        {
            var feature = F(handle);
            feature.GetLatestChanges();
            return (string)feature.Properties.Single(p => p.Name == tag).Value;
        }

        /// <summary>Runs the command as typed on the host's command line and returns what it wrote.</summary>
        protected static string Run(string command, params string[] answers)
        {
            var output = new StringWriter();
            Host.Input = new StringReader(string.Join("\n", answers) + "\n");
            Host.Output = output;
            Commands.Run(command);
            return output.ToString();
        }

        public void Dispose() => StreetFeatureEngineManager.Instance.Close(Engine);
    }
}
