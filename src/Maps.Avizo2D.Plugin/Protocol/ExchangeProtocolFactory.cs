namespace Maps.Avizo2D.Plugin.Protocol
{
    using Maps.Avizo2D.Plugin.Configuration.Interfaces;
    using Maps.Avizo2D.Plugin.Protocol.Interfaces;

    /// <summary>
    /// An AvizoLite exchange protocol factory.
    /// </summary>
    public class ExchangeProtocolFactory : IA2DExchangeProtocolFactory
    {
        /// <summary>
        /// Creates a new exchange protocol for Avizo2D.
        /// </summary>
        /// <param name="a2dSettings">a2d Settings related to connection.</param>
        /// <returns>An instantiated exchange protocol implementation.</returns>
        public IA2DExchangeProtocol CreateExchangeProtocol(IAvizo2DSettings a2dSettings)
        {
            // Every call builds a new protocol with the given settings. Nothing is cached or
            // shared between callers.
            return new Avizo2DExchangeProtocol(a2dSettings);
        }
    }
}
