using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using System.Collections.Generic;

namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Pole feature
    /// </summary>
    /// <seealso cref="Core.Feature" />
    public interface IPole : IFeature
    {
        /// <summary>
        /// Gets physically connected cables.
        /// </summary>
        /// <returns>A collection of physically connected <see cref="Cable">Cable</see></returns>
        IEnumerable<Cable> GetPhysicallyConnectedCables();
    }
}
