/*
 * Inputs shared by every recipe job: recipe file, output directory, pixel size, measure name, the
 * AOI visualization switch and feature flags.
 */
using Maps.Avizo2D.Plugin.Interoperability;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces
{
    public interface IRecipeProcessingJob
    {
        string RecipeFilePath { get; }
        string OutputDirectory { get; }
        double PixelSize { get; }
        string MeasureName { get; }
        bool VisualizeAOI { get; }
        Avizo2DFeatureOptions FeatureOptions { get; }
    }
}
