using BrateLio.StreetFeatureEngineDomain.Command;
using KSS_Parameters.Parameters;
using LocationReferencingServices;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalroTix.Framework.Interactivity.Interfaces
{
    /// <summary>
    /// A feature property that can be edited locally and then written back to the engine object
    /// with Commit.
    /// </summary>
    public interface IProperty : INotifyPropertyChanged
    {
        /// <summary>
        /// Type of Property's value
        /// </summary>
        Type ValueType { get; }
        /// <summary>
        /// Property's value
        /// </summary>
        object Value { get; }
        /// <summary>
        /// Property's name as defined in SFFeature
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Property's alias as displayed in CAD 
        /// </summary>
        string Alias { get; }
        /// <summary>
        /// Property's modified state
        /// </summary>
        bool IsDirty { get; }
        /// <summary>
        /// Obtains latest value of this property from SFFeature
        /// </summary>
        void GetLatestChanges();
        /// <summary>
        /// Updates underlying SFFeature with latest value of this property
        /// </summary>
        void Commit();
    }
}
