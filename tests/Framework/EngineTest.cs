using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrateLio.StreetFeatureEngineDomain.SFEngine;
using EngineStandIn;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Tools;
using Xunit;

// The engine manager and its current engine are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Framework
{
    /// <summary>
    /// Each test starts behind the licence (this assembly marked as checked) with its own engine
    /// holding data/network.json, since wrappers are cached per engine id.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        private readonly List<StreetFeatureEngine> engines = new List<StreetFeatureEngine>();
        protected readonly StreetFeatureEngine Engine;
        protected readonly Interaction Interaction;

        protected EngineTest()
        {
            var marked = (List<string>)typeof(LicenceManager).GetField("authenticatedAssemblies", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (!marked.Contains(typeof(EngineTest).Assembly.FullName))
            {
                marked.Add(typeof(EngineTest).Assembly.FullName);
            }
            var dir = Path.GetDirectoryName(new Uri(typeof(EngineTest).Assembly.CodeBase).LocalPath);
            Engine = Track(DrawingFile.Load(Path.Combine(dir, "data", "network.json")));
            Interaction = new Interaction();
        }

        protected StreetFeatureEngine Track(StreetFeatureEngine engine)
        {
            engines.Add(engine);
            return engine;
        }

        protected T Get<T>(long handle) where T : Feature => (T)Interaction.GetAllFeatures(new[] { handle }).Single();

        public void Dispose() => engines.ForEach(StreetFeatureEngineManager.Instance.Close);
    }
}
