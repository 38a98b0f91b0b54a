/*
 * Adds image inputs to a recipe job: one image path, a list of image paths, and a combined measure
 * file path.
 */
using System.Collections.Generic;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces
{
    public interface IImageRecipeProcessingJob : IRecipeProcessingJob
    {
        string ImageFilePath { get; }
        string CombinedMeasureFilePath { get; }
        IList<string> ImageFilePathList { get; }
    }
}
