/*
 * Reads the plugin's default settings once, when the object is built, from the appSettings section
 * of the configuration file that belongs to this assembly's own path rather than the host
 * executable's. Seven keys are read: enable flag, two ports, recipe directory, AOI limit, SPC
 * address and connection timeout. A key with an empty value leaves its property at the type
 * default (false, 0 or null). The private setters mean the values cannot change after
 * construction.
 */
using System.Configuration;

using Maps.Avizo2D.Plugin.Configuration.Interfaces;

namespace Maps.Avizo2D.Plugin.Configuration
{
    public class Avizo2DConfiguration : IAvizo2DConfiguration
    {
        internal Avizo2DConfiguration()
        {
            // The constructor is internal, so instances come from inside this assembly, and every
            // value is loaded here before the object is handed out.
            InitConfiguration();
        }

        public bool IsEnabled { get; private set; }

        public int DefaultAvizo2DPort { get; private set; }

        public int DefaultMapsPort { get; private set; }

        public int AoiNbMax { get; private set; }

        public string DefaultRecipeDirectory { get; private set; }

        public string DefaultSpcIp { get; private set; }

        public int DefaultTimeoutConnection { get; private set; }

        private void InitConfiguration()
        {
            // OpenExeConfiguration with the assembly location opens the ".config" file next to the
            // plugin assembly.
            var section = (AppSettingsSection)
                ConfigurationManager.OpenExeConfiguration(GetType().Assembly.Location).GetSection("appSettings");

            // Each key is looked up by the collection indexer and then read through .Value, so
            // each key is expected to exist in the section. bool.Parse and int.Parse throw
            // FormatException on text such as "yes" or "8080a".
            if (!string.IsNullOrEmpty(section.Settings["Enabled"].Value))
            {
                this.IsEnabled = bool.Parse(section.Settings["Enabled"].Value);
            }

            if (!string.IsNullOrEmpty(section.Settings["DefaultAvizo2DPort"].Value))
            {
                this.DefaultAvizo2DPort = int.Parse(section.Settings["DefaultAvizo2DPort"].Value);
            }

            if (!string.IsNullOrEmpty(section.Settings["DefaultMapsPort"].Value))
            {
                this.DefaultMapsPort = int.Parse(section.Settings["DefaultMapsPort"].Value);
            }

            if (!string.IsNullOrEmpty(section.Settings["DefaultRecipeDirectory"].Value))
            {
                this.DefaultRecipeDirectory = section.Settings["DefaultRecipeDirectory"].Value;
            }

            if (!string.IsNullOrEmpty(section.Settings["AoiNbMax"].Value))
            {
                this.AoiNbMax = int.Parse(section.Settings["AoiNbMax"].Value);
            }

            if (!string.IsNullOrEmpty(section.Settings["DefaultSpcIp"].Value))
            {
                this.DefaultSpcIp = section.Settings["DefaultSpcIp"].Value;
            }

            // A timeout of 0 from an empty value is what Avizo2DConnectionSettings_3_17 falls back
            // to when its own timeout is unset.
            if (!string.IsNullOrEmpty(section.Settings["DefaultTimeoutConnection"].Value))
                this.DefaultTimeoutConnection = int.Parse(section.Settings["DefaultTimeoutConnection"].Value);
        }
    }
}
