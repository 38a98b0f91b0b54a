namespace Maps.Avizo2D.Plugin.Segmentation
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Fei.Applications.Common;

    /// <summary>
    /// Job definition for the Avizo 2D plugin.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SegmentationJob : JobBase
    {
        /// <summary>
        /// Gets the tile file path.
        /// </summary>
        [DataMember]
        public string TileFilePath { get; private set; }

        /// <summary>
        /// Gets the recipe file path.
        /// </summary>
        [DataMember]
        public string RecipeFilePath { get; private set; }

        /// <summary>
        /// Gets the ouput directory.
        /// </summary>
        [DataMember]
        public string OutputDirectory { get; private set; }

        /// <summary>
        /// Gets the new layer name during segmentation with Avizo2D.
        /// </summary>
        [DataMember]
        public string NewLayerName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SegmentationJob"/> class.
        /// </summary>
        /// <param name="tileFilePath">The tile path.</param>
        /// <param name="recipeFilePath">Recipe file path.</param>
        /// <param name="outputDirectory">Output directory.</param>
        /// <param name="newLayerName">The new layer name for the segmentation.</param>
        public SegmentationJob(string tileFilePath, string recipeFilePath, string outputDirectory, string newLayerName)
        {
            // All four arguments are required, and whitespace-only strings count as missing. One
            // exception lists every missing item, e.g. "A segmentation job must define following
            // arguments: path to recipe file, name for the result layer."
            IList<string> requiredArgs = new List<string>();
            if (string.IsNullOrWhiteSpace(tileFilePath))
            {
                requiredArgs.Add("path to tile image");
            }

            if (string.IsNullOrWhiteSpace(recipeFilePath))
            {
                requiredArgs.Add("path to recipe file");
            }

            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                requiredArgs.Add("directory path for the result layer");
            }

            if (string.IsNullOrWhiteSpace(newLayerName))
            {
                requiredArgs.Add("name for the result layer");
            }

            if (requiredArgs.Count > 0)
            {
                throw new ArgumentException($"A segmentation job must define following arguments: {string.Join(", ", requiredArgs)}.");
            }

            // Setters are private, so after construction these values change only through data
            // contract deserialization.
            this.TileFilePath = tileFilePath;
            this.RecipeFilePath = recipeFilePath;
            this.OutputDirectory = outputDirectory;
            this.NewLayerName = newLayerName;
        }
    }
}
