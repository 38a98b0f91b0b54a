/*
 * Describes one Avizo2D connection: hosts and shared paths on both sides, listening ports,
 * connectivity type, instance version, feature flags, default unit, maximum resolution and the
 * measures the instance offers. Every setter compares with the current value and raises
 * PropertyChanged only on a real change. Serialization hooks turn the nullable version enum into a
 * string before writing and back into the enum after reading, falling back to a default when
 * parsing fails. Fields that are not data members (connection validity, measure list) are rebuilt
 * or left empty after loading, and a zero Maps port is replaced by the configured default.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

using Fei.Types;
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo.Common;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;

namespace Maps.Avizo2D.Plugin.Configuration
{
    /// <summary>
    /// Avizo2D settings class for Maps 3.17.
    /// </summary>
    [Serializable]
    [DataContract(Name = "Avizo2DSettings", IsReference = true)]
    public class Avizo2DSettings_3_17 : IAvizo2DSettings_3_17, IConnectionSettings, System.ComponentModel.INotifyPropertyChanged
    {
        #region Fields
        [DataMember]
        private string mapsHostSharedPath;

        [DataMember]
        private string avizoHostSharedPath;

        [DataMember]
        private string avizoHost;

        [DataMember]
        private int avizoPort;

        [DataMember]
        private int mapsPort;

        [DataMember]
        private string mapsHost;

        [DataMember]
        private ConnectionType connectivity;

        [DataMember]
        private string a2dHostname;

        /// <summary>
        /// The version is stored as text under the element name "instanceVersion", so a stored name
        /// that is not a current enum member can still be loaded and falls back to the default
        /// version.
        /// </summary>
        [DataMember(Name = nameof(instanceVersion))]
        private string instanceVersionStr;

        /// <summary>
        /// The constructor does not set this, so a new instance has no feature bits.
        /// Avizo2DConnectionSettings_3_17.GetConnectionSettings then returns null for every request
        /// until flags are assigned.
        /// </summary>
        [DataMember]
        private Avizo2DFeatureOptions featureOptions;

        [DataMember]
        private LinearUnit defaultUnit;

        [DataMember]
        private double maxResolution;

        /// <summary>
        /// Not a data member; with data contract serialization it is filled only by OnDeserialized
        /// from instanceVersionStr.
        /// </summary>
        private Avizo2DInstanceVersions? instanceVersion;

        /// <summary>
        /// The true initializer does not run during data contract deserialization, which is why
        /// OnDeserialized sets it again.
        /// </summary>
        private bool isConnectionValid = true;

        /// <summary>
        /// Not serialized; after loading it is null until someone assigns a new list.
        /// </summary>
        private System.Collections.Generic.IList<string> measuresList;

        #endregion

        #region Constructors
        public Avizo2DSettings_3_17(int listenAvizoPort,
                                      int listenMapsPort,
                                      Avizo2DInstanceVersions? avizo2DInstance)
        {
            // IPEndPoint.MinPort and MaxPort are 0 and 65535, so a port of 70000 or -1 throws
            // ArgumentOutOfRangeException before any field is set. Both ports are checked before
            // any assignment.
            if (listenAvizoPort < IPEndPoint.MinPort ||
                listenAvizoPort > IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException(nameof(listenAvizoPort), string.Format("Avizo2D listening port is not between {0} and {1}",
                                                                    IPEndPoint.MinPort,
                                                                    IPEndPoint.MaxPort));
            }

            if (listenMapsPort < IPEndPoint.MinPort ||
                listenMapsPort > IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException(nameof(listenMapsPort), string.Format("Maps listening port is not between {0} and {1}",
                                                                    IPEndPoint.MinPort,
                                                                    IPEndPoint.MaxPort));
            }

            // Assigned through the properties, but no handler can be attached yet, so no
            // notification reaches anyone during construction.
            AvizoPort = listenAvizoPort;
            MapsPort = listenMapsPort;
            InstanceVersion = avizo2DInstance;
        }
        #endregion

        #region Properties.
        #region IAvizo2DSettings_3_17 members
        public string AvizoHost
        {
            get => avizoHost;
            set
            {
                if (avizoHost != value)
                {
                    avizoHost = value;
                    OnPropertyChanged(nameof(AvizoHost));
                }
            }
        }

        public string AvizoHostSharedPath
        {
            get => avizoHostSharedPath;
            set
            {
                if (avizoHostSharedPath != value)
                {
                    avizoHostSharedPath = value;
                    OnPropertyChanged(nameof(AvizoHostSharedPath));
                }
            }
        }

        public int AvizoPort
        {
            get => avizoPort;
            set
            {
                if (avizoPort != value)
                {
                    avizoPort = value;
                    OnPropertyChanged(nameof(AvizoPort));
                }
            }
        }

        public int MapsPort
        {
            get => mapsPort;
            set
            {
                if (mapsPort != value)
                {
                    mapsPort = value;
                    OnPropertyChanged(nameof(MapsPort));
                }
            }
        }

        public string MapsHost
        {
            get => mapsHost;
            set
            {
                if (mapsHost != value)
                {
                    mapsHost = value;
                    OnPropertyChanged(nameof(MapsHost));
                }
            }
        }

        public string MapsHostSharedPath
        {
            get => mapsHostSharedPath;
            set
            {
                if (mapsHostSharedPath != value)
                {
                    mapsHostSharedPath = value;
                    OnPropertyChanged(nameof(MapsHostSharedPath));
                }
            }
        }

        public ConnectionType Connectivity
        {
            get => connectivity;
            set
            {
                if (connectivity != value)
                {
                    connectivity = value;
                    OnPropertyChanged(nameof(Connectivity));
                }
            }
        }

        public string A2DHostname
        {
            get => a2dHostname;
            set
            {
                if (a2dHostname != value)
                {
                    a2dHostname = value;
                    OnPropertyChanged(nameof(A2DHostname));
                }
            }
        }

        public Avizo2DInstanceVersions? InstanceVersion
        {
            get => instanceVersion;
            set
            {
                if (instanceVersion != value)
                {
                    instanceVersion = value;
                    OnPropertyChanged(nameof(InstanceVersion));
                }
            }
        }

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

        public LinearUnit DefaultUnit
        {
            get => defaultUnit;
            set
            {
                if (defaultUnit != value)
                {
                    defaultUnit = value;
                    OnPropertyChanged(nameof(DefaultUnit));
                }
            }
        }

        public double MaxResolution
        {
            get => maxResolution;
            set
            {
                // Exact floating-point comparison, so any difference, however small, counts as a
                // change and notifies.
                if (maxResolution != value)
                {
                    maxResolution = value;
                    OnPropertyChanged(nameof(MaxResolution));
                }
            }
        }

        public bool IsConnectionValid
        {
            get => isConnectionValid;
            set
            {
                if (isConnectionValid != value)
                {
                    isConnectionValid = value;
                    OnPropertyChanged(nameof(IsConnectionValid));
                }
            }
        }

        /// <summary>
        /// Ports, A2DHostname and the version are not part of this test. Example: Connectivity set
        /// and all four strings filled except MapsHost empty gives false.
        /// </summary>
        public bool IsConfigured =>
            connectivity != ConnectionType.None
            && !string.IsNullOrEmpty(AvizoHostSharedPath)
            && !string.IsNullOrEmpty(MapsHost)
            && !string.IsNullOrEmpty(MapsHostSharedPath)
            && !string.IsNullOrEmpty(AvizoHost);

        public System.Collections.Generic.IList<string> MeasuresList
        {
            get => measuresList;
            set
            {
                // Compares list references only. Assigning a different list with the same items
                // still notifies, while adding to or removing from the current list notifies
                // nothing.
                if (measuresList != value)
                {
                    measuresList = value;
                    OnPropertyChanged(nameof(MeasuresList));
                }
            }
        }
        #endregion
        #endregion

        #region INotifyPropertyChanged Members
        [field: NonSerializedAttribute()]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when property has changed.
        /// </summary>
        /// <param name="propertyName">Name of the changed property.</param>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion.

        [OnDeserializedAttribute]
        internal void OnDeserialized(StreamingContext context)
        {
            // Validity is runtime state, so every loaded object starts out as valid.
            isConnectionValid = true;

            // A stored port of 0, or a missing one, is replaced by DefaultMapsPort from the plugin
            // configuration fetched through FactoryLocator.
            if (mapsPort == default(int))
            {
                mapsPort = FactoryLocator.Current.GetService<IAvizo2DConfiguration>().DefaultMapsPort;
            }

            // When the enum field is empty, as after a data contract load, it is rebuilt from the
            // stored text. For example "APW" becomes APW, while null or an unknown name becomes
            // Avizo2DConstants.DefaultInstanceVersion.
            if (!instanceVersion.HasValue)
            {
                if (!Enum.TryParse(instanceVersionStr, out Avizo2DInstanceVersions value))
                {
                    value = Avizo2DConstants.DefaultInstanceVersion;
                }
                instanceVersion = value;
            }
        }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            // Writes the enum name, or null when no version is set, into the serialized string
            // field just before each write.
            this.instanceVersionStr = InstanceVersion?.ToString();
        }
    }
}
