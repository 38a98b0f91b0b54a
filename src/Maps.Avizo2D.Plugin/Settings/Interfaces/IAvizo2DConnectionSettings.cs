/*
 * Connection-only settings: hostname and connectivity, with a timeout from
 * ICommunicationParameters and property-change notification.
 */
using System.ComponentModel;
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;

namespace Maps.Avizo2D.Plugin.Settings.Interfaces
{
    public interface IAvizo2DConnectionSettings : IConnectionSettings, ICommunicationParameters, INotifyPropertyChanged
    {
        ConnectionType Connectivity { get; set; }
        string A2DHostname { get; set; }
    }
}
