/*
 * Serializable wrapper around a single Avizo2DSettings_3_17 connection plus a connection timeout,
 * published under the data contract name "Avizo2DConnectionSettings". The timeout is filled from
 * IAvizo2DConfiguration, fetched through FactoryLocator, whenever it is zero, both after
 * construction and after deserialization. Callers ask for the connection by feature flags and get
 * it only when its flags overlap the request. Both events are excluded from serialization, so
 * subscribers are never written out with the settings.
 */
using System;
using System.Runtime.Serialization;

using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;

namespace Maps.Avizo2D.Plugin.Configuration
{
    [Serializable]
    [DataContract(Name = "Avizo2DConnectionSettings", IsReference = true)]
    public class Avizo2DConnectionSettings_3_17 : IAvizo2DConnectionSettings_3_17, ICommunicationParameters, System.ComponentModel.INotifyPropertyChanged
    {
        [DataMember(Name = "guiConnection")]
        private readonly Avizo2DSettings_3_17 connection;

        /// <summary>
        /// Kept as a data member named "noGuiConnection"; the port constructor sets it to null and
        /// nothing else in this class reads it.
        /// </summary>
        [DataMember(Name = "noGuiConnection")]
        [Obsolete("Not supported since Maps 3.17.")]
        private readonly Avizo2DSettings_3_17 noGuiConnection;

        [DataMember]
        private int timeout;

        #region Constructors.
        public Avizo2DConnectionSettings_3_17(int a2DPort, int mapsPort)
        {
            // A new connection always starts with Avizo2DConstants.DefaultInstanceVersion. The
            // port range checks in Avizo2DSettings_3_17 apply here and can throw.
            connection = new Avizo2DSettings_3_17(a2DPort, mapsPort, Avizo2DConstants.DefaultInstanceVersion);

            noGuiConnection = null;

            Initialize();
        }

        public Avizo2DConnectionSettings_3_17(Avizo2DSettings_3_17 avizo2DSettings)
        {
            // The given settings object is stored by reference, so later changes made through it
            // are seen through Connection.
            connection = avizo2DSettings;

            Initialize();
        }
        #endregion.

        #region IAvizo2DConnectionSettings_3.17 Members.
        public IAvizo2DSettings_3_17 Connection
        {
            get { return connection; }
        }
        #endregion.

        #region ICommunicationParameters Members.
        public int TimeOut
        {
            get => timeout;
            set
            {
                if (timeout != value)
                {
                    timeout = value;
                    OnPropertyChanged(nameof(TimeOut));
                }
            }
        }
        #endregion.

        #region IAvizo2DConnectionSettings_3_17 Events.
        [field: NonSerializedAttribute()]
        public event EventHandler<IAvizo2DSettings_3_17> ConnectionSettingsApplied;

        #endregion.

        public IAvizo2DSettings_3_17 GetConnectionSettings(Avizo2DFeatureOptions featureOptions)
        {
            // Flags are compared with a bitwise AND, so any shared bit is enough. With
            // FeatureOptions = A|B, asking for B or for B|C returns the connection, and asking for
            // C alone returns null.
            if ((Connection.FeatureOptions & featureOptions) == 0)
            {
                return null;
            }

            return Connection;
        }

        public bool HasFeatureOption(Avizo2DFeatureOptions featureOptions)
        {
            // True exactly when GetConnectionSettings returns a connection for these flags.
            return Equals(GetConnectionSettings(featureOptions), null) == false;
        }

        public void RaiseConnectionSettingsApplied(IAvizo2DSettings_3_17 settings)
        {
            // Only raises the event. Applying the settings is left to whoever calls this.
            ConnectionSettingsApplied?.Invoke(this, settings);
        }

        private void Initialize()
        {
            // Zero means "not set", so an explicit timeout of 0 is replaced by the configured
            // default here and again after every load.
            if (timeout == 0)
            {
                timeout = FactoryLocator.Current.GetService<IAvizo2DConfiguration>().DefaultTimeoutConnection;
            }
        }

        /// <summary>
        /// Data contract deserialization does not run constructors, so this hook repeats the
        /// timeout defaulting for loaded objects.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            Initialize();
        }

        #region INotifyPropertyChanged Members.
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
    }
}
