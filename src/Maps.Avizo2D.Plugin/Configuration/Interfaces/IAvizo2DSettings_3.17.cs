/*
 * Puts connectivity, host, instance version and instance capabilities into one settings contract.
 * These are the properties that IAvizo2DConnectionSettings and IAvizo2DInstanceSettings hold
 * separately, and all of them notify changes through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;
using Fei.Types;

namespace Maps.Avizo2D.Plugin.Configuration.Interfaces
{
    public interface IAvizo2DSettings_3_17 : IConnectionSettings, INotifyPropertyChanged
    {
        ConnectionType Connectivity { get; set; }
        string A2DHostname { get; set; }
        Avizo2DInstanceVersions? InstanceVersion { get; set; }
        /// <summary>
        /// Holds a bitwise combination of flags, so several features can be enabled at once.
        /// </summary>
        Avizo2DFeatureOptions FeatureOptions { get; set; }
        LinearUnit DefaultUnit { get; set; }
        IList<string> MeasuresList { get; set; }
        double MaxResolution { get; set; }
        [System.Obsolete("Should not be used; prefer Maps.Avizo2D.Plugin.Interoperability.Connection.Avizo2DConnection.State")]
        bool IsConnectionValid { get; set; }
        /// <summary>
        /// The only property here without a setter.
        /// </summary>
        bool IsConfigured { get; }
    }
}
