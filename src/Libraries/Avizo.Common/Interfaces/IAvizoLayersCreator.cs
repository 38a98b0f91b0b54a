using System.Collections.Generic;
using System.Threading;
using Maps.Avizo.Common.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DataImportService;

namespace Maps.Avizo.Common.Interfaces
{
    /// <summary>
    /// Creates MAPS layers from the areas of interest Amira-Avizo measured.
    /// </summary>
    public interface IAvizoLayersCreator
    {
        /// <returns>The layers created, or null when none could be.</returns>
        IList<IAnnotationLayer> AddLayers(IVisibleLayer sourceLayer, IList<AvizoAreaOfInterest> areasOfInterest, ILayer parent, string baseName, IProgressTracker tracker, CancellationToken token);
    }
}
