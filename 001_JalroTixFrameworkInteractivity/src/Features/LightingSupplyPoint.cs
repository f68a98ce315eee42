/*
 * A Feature typed as ILightingSupplyPoint; its internal constructor forwards the engine id and
 * street feature unchanged to its base class.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Interfaces;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using System;

namespace JalroTix.Framework.Interactivity.Features
{
    public class LightingSupplyPoint : Feature, ILightingSupplyPoint
    {
        internal LightingSupplyPoint( Guid engineId, SFStreetFeature instance ) : base( engineId, instance )
        {
        }
    }
}
