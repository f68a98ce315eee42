/*
 * Holds an engine id and a feature id instead of object references and resolves both through
 * StreetFeatureEngineManager on every read, so a closed engine or removed feature reads as not
 * alive and a null Target.
 */
using BrateLio.StreetFeatureEngineDomain.SFEngine;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using System;

namespace JalroTix.Framework.Interactivity
{
    internal class WeakReferenceEmulator
    {
        internal readonly Guid EngineID;
        internal readonly Guid FeatureID;

        public WeakReferenceEmulator( Guid engineID, Guid featureID )
        {
            EngineID = engineID;
            FeatureID = featureID;
        }

        internal bool IsAlive
        {
            get
            {
                StreetFeatureEngine engine = StreetFeatureEngineManager.Instance.GetEngineByID( EngineID );
                return engine != null && engine.HasFeature( FeatureID );
            }
        }

        /// <summary>
        /// Each read is a fresh lookup, so IsAlive and a later Target read can disagree if the
        /// engine changes in between.
        /// </summary>
        internal SFStreetFeature Target
        {
            get
            {
                StreetFeatureEngine engine = StreetFeatureEngineManager.Instance.GetEngineByID( EngineID );
                return engine == null ? null : engine.getStreetFeature( FeatureID );
            }
        }
    }
}
