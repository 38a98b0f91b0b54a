/*
 * Holds per-instance plugin settings as observable properties. Each setter stores the new value
 * and raises PropertyChanged only when it differs from the stored one, so bindings update without
 * redundant notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Fei.Types;

using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Settings.Interfaces;

namespace Maps.Avizo2D.Plugin.Settings
{
    /// <summary>
    /// Avizo 2D plugin instance settings
    /// </summary>
    public class Avizo2DInstanceSettings : IAvizo2DInstanceSettings, INotifyPropertyChanged
    {
        /// <inheritdoc cref="IAvizo2DInstanceSettings.FeatureOptions"/>
        public Avizo2DFeatureOptions FeatureOptions
        {
            get => featureOptions;
            set
            {
                if (featureOptions != value)
                {
                    featureOptions = value;
                    OnPropertyChanged(nameof(FeatureOptions));
                }
            }
        }
        private Avizo2DFeatureOptions featureOptions;

        /// <summary>
        /// default A2D unit
        /// </summary>
        public LinearUnit DefaultUnit
        {
            get => defaultUnit;
            set
            {
                // Compares by reference, so assigning a different LinearUnit instance with equal
                // contents still raises a notification.
                if (!ReferenceEquals(defaultUnit, value))
                {
                    defaultUnit = value;
                    OnPropertyChanged(nameof(DefaultUnit));
                }
            }
        }
        private LinearUnit defaultUnit;

        /// <summary>
        /// A2D maxResolution
        /// </summary>
        public double MaxResolution
        {
            get => maxResolution;
            set
            {
                // Plain double comparison. Because NaN never equals itself, assigning NaN raises a
                // notification every time.
                if (maxResolution != value)
                {
                    maxResolution = value;
                    OnPropertyChanged(nameof(MaxResolution));
                }
            }
        }
        private double maxResolution;

        /// <summary>
        /// A2D supported measures
        /// </summary>
        public IList<string> MeasuresList
        {
            get => measuresList;
            set
            {
                // Compares the list by reference. Adding or removing items in place raises
                // nothing; only assigning another list does.
                if (measuresList != value)
                {
                    measuresList = value;
                    OnPropertyChanged(nameof(MeasuresList));
                }
            }
        }
        private IList<string> measuresList;

        /// <inheritdoc/>>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // Raises only the named property. No derived notifications are added here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
