/*
 * A Feature typed as ILightingColumn; its internal constructor forwards the engine id and street
 * feature unchanged to the base class.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Interfaces;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using System;

namespace JalroTix.Framework.Interactivity.Features
{
    public class LightingColumn : Feature, ILightingColumn
    {
        internal LightingColumn( Guid engineId, SFStreetFeature instance ) : base( engineId, instance )
        {
        }
    }
}
