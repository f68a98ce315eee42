/*
 * A Polyline feature typed as IDuct; its internal constructor forwards the engine id and street
 * feature unchanged to the base.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Interfaces;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using System;

namespace JalroTix.Framework.Interactivity.Features
{
    public class Duct : Polyline, IDuct
    {
        internal Duct( Guid engineId, SFStreetFeature instance ) : base( engineId, instance )
        {
        }
    }
}
