/*
 * Maps Avizo2D product versions to instance versions: only A2DAnalyzer20211 maps, to APW, and
 * every other version yields null, which the Can method reports as false.
 */
namespace Maps.Avizo2D.Plugin.Configuration.Utils
{
    public static class ConfigurationHelper
    {
        public static Interoperability.Avizo2DInstanceVersions? ConvertToAvizo2DInstanceVersions(Interoperability.Avizo2DVersions version)
        {
            // Starts as null (default of a nullable), the result for every version not handled
            // below.
            Interoperability.Avizo2DInstanceVersions? ret = default;
            if (version == Interoperability.Avizo2DVersions.A2DAnalyzer20211)
            {
                ret = Interoperability.Avizo2DInstanceVersions.APW;
            }

            return ret;
        }

        public static bool CanConvertToAvizo2DInstanceVersions(Interoperability.Avizo2DVersions version)
            => ConvertToAvizo2DInstanceVersions(version).HasValue;
    }
}
