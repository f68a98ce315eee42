/*
 * Typed wrappers over street-feature engine instances, one class per feature kind. Each hands its
 * engine id and SFStreetFeature to Core.Feature and exposes a kind-specific interface, and most
 * add nothing beyond that base. Signal caches the louvre count and louvre type read from an
 * SFSignal at construction and recomputes both whenever GetLatestChanges runs, so its properties
 * reflect the last refresh rather than live data. Pole narrows the base's ConnectedTo results to
 * the cables that the underlying SFPole reports as attached.
 */
using System;
using System.Linq;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using JalroTix.Framework.Interactivity.Interfaces;

// ReSharper disable once CheckNamespace
namespace JalroTix.Framework.Interactivity.Features
{
    #region Base Features

    public class Loop : Core.Feature, ILoop
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Loop(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }

    #endregion

    #region Detector Features

    public class DetectorLoop : Core.Feature, IDetectorLoop
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal DetectorLoop(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }

    #endregion

    #region Lantern Features

    public class Intergreen : Core.Feature, IIntergreen
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Intergreen(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }

    public class Slot : Core.Feature, ISlot
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Slot(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }

    #endregion

    #region Parking Features

    public class RoadMarking : Core.Feature, IRoadMarking
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal RoadMarking(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }

    #endregion

    #region Pedestrian Features

    public class PushButton : Core.Feature, IPushButton
    {
        // ReSharper disable once InconsistentNaming

        internal PushButton(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }
    }

    #endregion

    #region Signal Features

    public class Signal : Core.Feature, ISignal
    {

        #region Fields

        /// <summary>
        /// Cached values returned by NumberOfLouvres and LouvreType. They stay 0 and an empty
        /// string for any instance that is not an SFSignal or has no louvres.
        /// </summary>
        private int numberOfLouvres;
        private string louvreType = "";

        // ReSharper disable once InconsistentNaming

        internal Signal(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
            if (instance is SFSignal sfSignal && sfSignal.Louvres != null)
            {
                numberOfLouvres = sfSignal.Louvres.ActiveConnections.Count;
                // The louvre type is derived from the first connection only. When there are no
                // connections, FirstOrDefault passes the default value to GetLouvreType.
                louvreType = sfSignal.GetLouvreType(sfSignal.Louvres.ActiveConnections.AllConnections.FirstOrDefault());
            }
        }

        #endregion

        #region Inheritance

        /// <summary>
        /// Runs the base refresh first, then re-reads the louvres from the current target. Callers
        /// must invoke this to see louvre changes made in the engine since construction.
        /// </summary>
        public override void GetLatestChanges()
        {
            base.GetLatestChanges();

            var target = featureRef.Target;
            if (target == null)
            {
                // Throws ArgumentNullException when the referenced instance is no longer
                // available, after the base refresh has already run.
                throw new ArgumentNullException("Instance is null");
            }

            // When louvres are now null, the fields are reset as a new wrapper would have them.
            if (target is SFSignal sfSignal && sfSignal.Louvres != null)
            {
                numberOfLouvres = sfSignal.Louvres.ActiveConnections.Count;
                louvreType = sfSignal.GetLouvreType(sfSignal.Louvres.ActiveConnections.AllConnections.FirstOrDefault());
            }
            else
            {
                numberOfLouvres = 0;
                louvreType = "";
            }
        }

        #endregion

        #region Methods

        
        /// <summary>
        /// Both properties read the cached fields only and do not query the engine.
        /// </summary>
        public int NumberOfLouvres => numberOfLouvres;
        public string LouvreType => louvreType;

        #endregion
    }

    #endregion

    #region VDS Features

    public class Controller : Core.Feature, IController
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Controller(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }

    #endregion

    #region File Features

    public class Pole : Core.Feature, IPole
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Pole(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the subset of ConnectedTo&lt;Cable&gt;() whose feature id matches a cable
        /// attached to the underlying SFPole. It returns an empty list when the target is not an
        /// SFPole or has no attached cabling.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Cable> GetPhysicallyConnectedCables()
        {
            if (featureRef.Target is SFPole pole)
            {
                // Keys of GetConnectedCables that are not SFCabling are dropped. The query is
                // deferred, so Any and each Contains call inside the filter enumerate
                // GetConnectedCables again.
                var ids = pole.GetConnectedCables().Select(kvp => kvp.Key)
                    .OfType<SFCabling>().Select(cable => cable.ID);
                if (ids.Any())
                {
                    // The returned sequence is lazy as well: the filter runs only when the caller
                    // enumerates it.
                    return ConnectedTo<Cable>().Where(cable => ids.Contains(cable.featureId));
                }
            }

            return new System.Collections.Generic.List<Cable>();
        }
        #endregion
    }

    #endregion

    #region Special Features

    public class Equipment : Core.Feature, IEquipment
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Equipment(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }

    public class Other : Core.Feature, IOther
    {
        #region Fields

        // ReSharper disable once InconsistentNaming

        internal Other(Guid engineId, SFStreetFeature instance) : base(engineId, instance)
        {
        }

        #endregion
    }
    #endregion
}
