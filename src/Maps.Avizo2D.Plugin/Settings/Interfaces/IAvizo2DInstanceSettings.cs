/*
 * Per-instance capability settings: feature flags, default unit, measure names and maximum
 * resolution. Each can be set and notifies changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Avizo2D.Plugin.Interoperability;
using Fei.Types;

namespace Maps.Avizo2D.Plugin.Settings.Interfaces
{
    public interface IAvizo2DInstanceSettings : INotifyPropertyChanged
    {
        Avizo2DFeatureOptions FeatureOptions { get; set; }
        LinearUnit DefaultUnit { get; set; }
        IList<string> MeasuresList { get; set; }
        double MaxResolution { get; set; }
    }
}
