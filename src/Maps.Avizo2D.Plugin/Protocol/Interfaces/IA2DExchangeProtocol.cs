/*
 * Adds closing and tile segmentation, which takes a callback from the caller that maps an int to a
 * file string.
 */
using Maps.Avizo.Common.Interfaces;
using System;

namespace Maps.Avizo2D.Plugin.Protocol.Interfaces
{
    public interface IA2DExchangeProtocol : IExchangeProtocol
    {
        void Close();
        void ProcessTileSegmentation(Func<int, string> generateA2DFile);
    }
}
