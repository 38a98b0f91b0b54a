/*
 * Describes settings for one connection: a timeout inherited from ICommunicationParameters, the
 * active settings, lookups by feature flags, and an event paired with a method that raises it.
 */
using System;
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;

namespace Maps.Avizo2D.Plugin.Configuration.Interfaces
{
    public interface IAvizo2DConnectionSettings_3_17 : ICommunicationParameters
    {
        IAvizo2DSettings_3_17 Connection { get; }
        IAvizo2DSettings_3_17 GetConnectionSettings(Avizo2DFeatureOptions featureOptions);
        bool HasFeatureOption(Avizo2DFeatureOptions featureOptions);
        event EventHandler<IAvizo2DSettings_3_17> ConnectionSettingsApplied;
        void RaiseConnectionSettingsApplied(IAvizo2DSettings_3_17 a2dSettings);
    }
}
