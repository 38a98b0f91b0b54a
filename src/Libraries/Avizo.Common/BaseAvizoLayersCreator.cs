using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo.Common.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Fei.Types;

namespace Maps.Avizo.Common
{
    /// <summary>
    /// Creates one annotation layer per area of interest, served by the plug-in's annotation manager.
    /// </summary>
    public class BaseAvizoLayersCreator : IAvizoLayersCreator
    {
        private readonly ILayersManagerService layersManagerService;
        private readonly IAnnotationManager annotationManager;
        private readonly LinearUnit unit;

        public BaseAvizoLayersCreator(ILayersManagerService layersManagerService, IAnnotationManager annotationManager, LinearUnit unit)
        {
            this.layersManagerService = layersManagerService;
            this.annotationManager = annotationManager;
            this.unit = unit;
        }

        public IList<IAnnotationLayer> AddLayers(IVisibleLayer sourceLayer, IList<AvizoAreaOfInterest> areasOfInterest, ILayer parent, string baseName, IProgressTracker tracker, CancellationToken token)
        {
            var layers = new List<IAnnotationLayer>();
            for (var i = 0; i < areasOfInterest.Count; i++)
            {
                // On cancellation the layers already created are not returned; the caller gets
                // null, the same result as when none could be created.
                if (token.IsCancellationRequested)
                {
                    return null;
                }

                var areaOfInterest = areasOfInterest[i];
                var name = $"{baseName} {areaOfInterest.Label}";
                var layer = layersManagerService.CreateAnnotationLayer(name, parent, annotationManager.PluginGuid, areaOfInterest.Outline);
                // A layer is kept only when the service created it and the annotation manager
                // accepted it. Rejected areas still count towards progress.
                if (layer != null && annotationManager.OnCreateNewAnnotationLayer(layer))
                {
                    layers.Add(layer);
                }

                // The area is shown with up to three decimals in invariant culture, e.g. 12.5
                // becomes "12.5 µm²" when the unit is micrometres.
                tracker?.UpdateMessage($"{name}: {areaOfInterest.GetArea(unit).ToString("0.###", CultureInfo.InvariantCulture)} {unit.Abbreviation}²");
                // Progress is the percentage of areas handled so far, e.g. the 3rd of 4 areas
                // gives 75.
                tracker?.UpdateProgress(100.0 * (i + 1) / areasOfInterest.Count);
            }

            return layers;
        }
    }
}
