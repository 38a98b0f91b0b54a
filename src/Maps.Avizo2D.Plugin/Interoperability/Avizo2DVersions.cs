/*
 * Supported analyzer releases, with each version range given in its Description attribute.
 */
using System.ComponentModel;

namespace Maps.Avizo2D.Plugin.Interoperability
{
    public enum Avizo2DVersions
    {
        [Description(">= 2021.1")]
        A2DAnalyzer20211
    }
}
