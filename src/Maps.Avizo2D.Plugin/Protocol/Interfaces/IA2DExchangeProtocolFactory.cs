using Maps.Avizo2D.Plugin.Configuration.Interfaces;

namespace Maps.Avizo2D.Plugin.Protocol.Interfaces
{
    /// <summary>
    /// CreateExchangeProtocol is documented to return a new protocol on every call, so each
    /// instance it returns needs its own Close.
    /// </summary>
    public interface IA2DExchangeProtocolFactory
    {
        /// <summary>
        /// Creates an Avizo 2D exchange protocol using specified Avizo 2D settings.
        /// </summary>
        /// <param name="a2dSettings">Avizo2D settings</param>
        /// <returns>A new Avizo 2D protocol</returns>
        IA2DExchangeProtocol CreateExchangeProtocol(IAvizo2DSettings a2dSettings);
    }
}
