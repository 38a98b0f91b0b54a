/*
 * Names four feature-query arguments, each matching a capability query in the protocol.
 */
namespace Maps.Avizo2D.Plugin.Interoperability
{
    public enum Avizo2DFeatureCommandArg
    {
        maxResLimitation,
        inputTypeSupported,
        combinedCSVSupported,
        units
    }
}
