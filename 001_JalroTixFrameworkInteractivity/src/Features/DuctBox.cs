/*
 * An Equipment feature typed as IDuctBox; its internal constructor forwards the engine id and
 * street feature unchanged to the base.
 */
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Interfaces;
using BrateLio.StreetFeatureEngineDomain.StreetFeature;
using System;

namespace JalroTix.Framework.Interactivity.Features
{
    public class DuctBox : Equipment, IDuctBox
    {
        internal DuctBox( Guid engineId, SFStreetFeature instance ) : base( engineId, instance )
        {
        }
    }
}
