/*
 * Protocol for the analyzer exchange. Each query takes a cancellation token and an
 * IAvizo2DConnection and writes its answer into a result object the caller passes in, instead of
 * returning a value. The caller therefore creates the result and then reads it after the call.
 */
using System;
using System.Threading;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;

namespace Maps.Avizo2D.Plugin.Protocol.Interfaces
{
    public interface IAvizo2DExchangeProtocol
    {
        /// <summary>
        /// The only method that also takes a callback, which maps an int to a string and is
        /// supplied by the caller.
        /// </summary>
        void ProcessTileRecipe(Func<int, string> generateA2DFile, CancellationToken cancellationToken, IAvizo2DConnection connection, RecipeProcessingResult result);
        void GetRecipeMeasureList(CancellationToken cancellationToken, IAvizo2DConnection connection, MeasureListResult result);
        void GetVersion(CancellationToken cancellationToken, IAvizo2DConnection connection, VersionResult result);
        void GetMaxResolution(CancellationToken cancellationToken, IAvizo2DConnection connection, IntResult result);
        void GetSupportedInput(CancellationToken cancellationToken, IAvizo2DConnection connection, InputTypeResult result);
        void IsCombinedCSVSupported(CancellationToken cancellationToken, IAvizo2DConnection connection, BoolResult result);
        void GetDefaultUnit(CancellationToken cancellationToken, IAvizo2DConnection connection, LinearUnitResult result);
        void IsConnectionReady(CancellationToken cancellationToken, IAvizo2DConnection connection, BoolResult result);
        /// <summary>
        /// Unlike every other method here, takes no connection.
        /// </summary>
        void Close();
    }
}
