/*
 * A Feature typed as ILightingBracket; its internal constructor forwards the engine id and street
 * feature unchanged to the base class.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Interfaces;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using System;

namespace JalroTix.Framework.Interactivity.Features
{
    public class LightingBracket : Feature, ILightingBracket
    {
        internal LightingBracket( Guid engineId, SFStreetFeature instance ) : base( engineId, instance )
        {
        }
    }
}
