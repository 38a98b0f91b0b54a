/*
 * Carries a single timeout value that other settings interfaces inherit.
 */
namespace Maps.Avizo2D.Plugin.Configuration.Interfaces
{
    public interface ICommunicationParameters
    {
        int TimeOut { get; set; }
    }
}
