/*
 * A Polyline feature typed as ICable; its internal constructor forwards the engine id and street
 * feature unchanged to the base.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Interfaces;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using System;

namespace JalroTix.Framework.Interactivity.Features
{
    public class Cable : Polyline, ICable
    {
        internal Cable( Guid engineId, SFStreetFeature instance ) : base( engineId, instance )
        {
        }
    }
}
