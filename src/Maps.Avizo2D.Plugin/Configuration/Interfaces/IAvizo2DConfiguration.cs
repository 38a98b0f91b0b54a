/*
 * Read-only set of plugin defaults that settings and surrogate classes fetch through the service
 * locator.
 */
namespace Maps.Avizo2D.Plugin.Configuration.Interfaces
{
    public interface IAvizo2DConfiguration
    {
        bool IsEnabled { get; }

        int DefaultAvizo2DPort { get; }

        int DefaultMapsPort { get; }

        string DefaultRecipeDirectory { get; }

        int AoiNbMax { get; }

        string DefaultSpcIp { get; }

        int DefaultTimeoutConnection { get; }
    }
}
