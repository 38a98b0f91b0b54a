/*
 * Holds editable copies of the hosts and shared folders of an IConnectionSettings, copied in at
 * construction and by ImportSettings, and written back only by Apply. Each setter goes through
 * SetConnectionField, which on a real change marks the model dirty, raises change notifications
 * for the property and IsValid, and raises AreVerifyConnectionChanged. Neither Apply nor
 * ImportSettings clears IsDirty, and its setter is protected, so only a derived class can reset
 * it.
 */
using System;
using System.IO;
using Maps.Avizo.Common.Interfaces;
using Maps.Plugins.ViewModels;

namespace Maps.Avizo.Common.ViewModels
{
    /// <summary>
    /// Base of the Amira-Avizo settings tabs: the hosts and shared folders of a connection, edited before they are applied.
    /// </summary>
    public abstract class SettingsViewModel : ViewModelBase
    {
        private readonly IConnectionSettings connectionSettings;
        private string mapsIpAddress;
        private string avizoIpAddress;
        private string mapsSharedFolder;
        private string avizoSharedFolder;

        /// <summary>
        /// Derived classes can write this field directly, which skips the IsDirty and IsValid
        /// notifications that the property setter raises.
        /// </summary>
        protected bool isDirty;

        protected SettingsViewModel(IConnectionSettings connectionSettings)
        {
            this.connectionSettings = connectionSettings;
            // SynchronizeProperties is virtual, so an override in a derived class runs here,
            // before that class's own constructor body has set its fields.
            SynchronizeProperties();
        }

        /// <summary>
        /// Raised when a field that the connection verification needs has changed.
        /// </summary>
        public event EventHandler AreVerifyConnectionChanged;

        public virtual bool IsDirty
        {
            get => isDirty;
            // Notifications are raised only when the value actually changes; setting the same
            // value again does nothing.
            protected set
            {
                if (isDirty != value)
                {
                    isDirty = value;
                    OnAreSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Gets whether the settings can be applied: the MAPS shared folder, when given, exists.
        /// </summary>
        public virtual bool IsValid => string.IsNullOrEmpty(MapsSharedFolder) || Directory.Exists(MapsSharedFolder);

        /// <summary>
        /// Verification is allowed exactly when the settings are valid, unless a derived class
        /// overrides this.
        /// </summary>
        public virtual bool CanVerifyConnection => IsValid;

        public string MapsIpAddress
        {
            get => mapsIpAddress;
            set => SetConnectionField(ref mapsIpAddress, value, nameof(MapsIpAddress));
        }

        public string AvizoIpAddress
        {
            get => avizoIpAddress;
            set => SetConnectionField(ref avizoIpAddress, value, nameof(AvizoIpAddress));
        }

        public string MapsSharedFolder
        {
            get => mapsSharedFolder;
            set => SetConnectionField(ref mapsSharedFolder, value, nameof(MapsSharedFolder));
        }

        public string AvizoSharedFolder
        {
            get => avizoSharedFolder;
            set => SetConnectionField(ref avizoSharedFolder, value, nameof(AvizoSharedFolder));
        }

        /// <summary>
        /// Writes the edited hosts and shared folders to the connection settings.
        /// </summary>
        public virtual ApplySettingsResult Apply()
        {
            // Only the hosts and shared folders are written; IsDirty is left as it is and the
            // result is always Success.
            connectionSettings.MapsHost = MapsIpAddress;
            connectionSettings.AvizoHost = AvizoIpAddress;
            connectionSettings.MapsHostSharedPath = MapsSharedFolder;
            connectionSettings.AvizoHostSharedPath = AvizoSharedFolder;
            return ApplySettingsResult.Success;
        }

        /// <summary>
        /// Reads the fields again from the connection settings.
        /// </summary>
        public virtual void ImportSettings()
        {
            SynchronizeProperties();
        }

        protected virtual void OnAreSettingsChanged()
        {
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(IsValid));
        }

        protected virtual void SynchronizeProperties()
        {
            // The backing fields are set directly, bypassing SetConnectionField, so importing
            // never marks the model dirty. The four change notifications and the verify event are
            // raised even when no value differs.
            mapsIpAddress = connectionSettings.MapsHost;
            avizoIpAddress = connectionSettings.AvizoHost;
            mapsSharedFolder = connectionSettings.MapsHostSharedPath;
            avizoSharedFolder = connectionSettings.AvizoHostSharedPath;
            OnPropertyChanged(nameof(MapsIpAddress));
            OnPropertyChanged(nameof(AvizoIpAddress));
            OnPropertyChanged(nameof(MapsSharedFolder));
            OnPropertyChanged(nameof(AvizoSharedFolder));
            AreVerifyConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetConnectionField(ref string field, string value, string propertyName)
        {
            // Strings compare by value, so assigning an equal string is ignored, while null and an
            // empty string count as different: changing MapsSharedFolder from null to "" still
            // sets IsDirty.
            if (field != value)
            {
                field = value;
                IsDirty = true;
                OnPropertyChanged(propertyName);
                OnPropertyChanged(nameof(IsValid));
                AreVerifyConnectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
