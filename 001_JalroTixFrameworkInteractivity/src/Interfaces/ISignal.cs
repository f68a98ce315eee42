using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Extensions;
using JalroTix.Framework.Interactivity.Features;
using System;

namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// Represents a Signal feature
    /// </summary>
    public interface ISignal : IFeature
    {
        /// <summary>
        /// Number of louvres
        /// </summary>
        int NumberOfLouvres { get; }

        /// <summary>
        /// Type of louvre
        /// </summary>
        string LouvreType { get; }
    }
}
