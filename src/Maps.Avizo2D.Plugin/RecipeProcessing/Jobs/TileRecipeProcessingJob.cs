using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Fei.Applications.Common;
using Fei.Types;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Jobs
{
    /// <summary>
    /// DefaultUnit and CancelToken carry no [DataMember], so they are not part of the serialized
    /// form. A deserialized job has a null DefaultUnit and a default CancellationToken, whatever
    /// was passed to the constructor.
    /// </summary>
    [DataContract(IsReference = true)]
    public sealed class TileRecipeProcessingJob : JobBase, IImageRecipeProcessingJob
    {

        #region Properties

        /// <summary>
        /// Gets the path to the input image on disk.
        /// </summary>
        [DataMember]
        public string ImageFilePath { get; private set; }

        /// <summary>
        /// Gets the path to the input image  on disk.
        /// </summary>
        [DataMember]
        public IList<string> ImageFilePathList { get; private set; }
        
        /// <summary>
        /// Gets the path to the recipe file on disk.
        /// </summary>
        [DataMember]
        public string RecipeFilePath { get; private set; }

        /// <summary>
        /// Gets the directory to save the reuslting layer into.
        /// </summary>
        [DataMember]
        public string OutputDirectory { get; private set; }
        
        /// <summary>
        /// Gets the Guid of the layer to create after recipe is processed.
        /// </summary>
        [DataMember]
        public Guid LayerGuid { get; private set; }

        /// <summary>
        /// Gets a boolean to flag to dirty whether layer is dirty (chances are that pixel formate is not uint8).
        /// </summary>
        [DataMember]
        public bool IsPixelFormatDirty { get; private set; }
        
        /// <summary>
        /// Gets the row index of the tile within layer map.
        /// </summary>
        [DataMember]
        public int Row { get; set; }
        
        /// <summary>
        /// Gets the column index of the tile within layer map.
        /// </summary>
        [DataMember]
        public int Column { get; set; }
        
        /// <summary>
        /// Gets the z-plane index of the tile within layer map.
        /// </summary>
        [DataMember]
        public int Plane { get; set; }

        /// <summary>
        /// Gets the channel index of the tile within layer map.
        /// </summary>
        [DataMember]
        public int Channel { get; set; }
        
        /// <summary>
        /// Gets the pixel size of the layer.
        /// </summary>
        [DataMember]
        public double PixelSize { get; set; }
       
        /// <summary>
        /// Gets the name of measure which contains processing results.
        /// </summary>
        [DataMember]
        public string MeasureName { get; private set; }

        /// <summary>
        /// Gets the boolean to flag to visualize AOI.
        /// </summary>
        [DataMember]
        public bool VisualizeAOI { get; private set; }

        /// <summary>
        /// Gets the file path of output VRT layer.
        /// </summary>
        [DataMember]
        public string CombinedMeasureFilePath { get; private set; }

        /// <summary>
        /// Gets a value indicating whether indicating the metric output to Avizo 2D.
        /// </summary>
        [DataMember]
        public Avizo2DFeatureOptions FeatureOptions { get; private set; }

        /// <summary>
        /// Gets the default linear unit of the layer.
        /// </summary>
        public LinearUnit DefaultUnit { get; private set; }
       
        /// <summary>
        /// Gets the canelToken for instruction to do cancellation
        /// </summary>
        public CancellationToken CancelToken { get; private set; }

        #endregion Properties
        


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TileRecipeProcessingJob"/> class.
        /// </summary>
        /// <param name="tileFilePath">The path to the tile.</param>
        /// <param name="recipeFilePath">The path of the recipe to be processed on this image.</param>
        /// <param name="measureName">Name of measure which contains processing results.</param>
        /// <param name="visualizeAOI">A value indicating whether to visualize AOI or not.</param>
        /// <param name="outputDirectory">The path where result layer should be saved.</param>
        /// <param name="newLayerGuid">The guid for the result layer.</param>
        /// <param name="isPixelFormatDirty">A boolean to flag to dirty whether layer is dirty (chances are that pixel formate is not uint8).</param>
        /// <param name="pixelSize">The pixel size of the layer.</param>
        /// <param name="row">The row index of the tile to process.</param>
        /// <param name="col">The column index of the tile to process.</param>
        /// <param name="plane">The z-plane index of the tile to process.</param>
        /// <param name="channel">The channel index of the tile to process.</param>
        /// <param name="defaultUnit">The default linear unit of pixel sizes.</param>
        /// <param name="featureOptions">A value indicating the value indicating the metric output for Avizo 2D</param>
        /// <param name="cancelToken">The token used to request cancellation.</param>
        public TileRecipeProcessingJob(string tileFilePath, string recipeFilePath, string measureName, bool visualizeAOI, string outputDirectory, Guid newLayerGuid, 
            bool isPixelFormatDirty, double pixelSize, int row, int col, int plane, int channel, LinearUnit defaultUnit, Avizo2DFeatureOptions featureOptions, CancellationToken cancelToken)
        {
            // Every check adds to one list, so a single ArgumentException names all bad arguments
            // at once, e.g. "...must define following arguments: row index, default unit."
            // measureName and visualizeAOI are not checked, so MeasureName may be null or empty.
            IList<string> missingArgs = new List<string>();
            if (string.IsNullOrWhiteSpace(tileFilePath))
                missingArgs.Add("path to tile image to process");

            if (string.IsNullOrWhiteSpace(recipeFilePath))
                missingArgs.Add("path to recipe file");

            if (string.IsNullOrWhiteSpace(outputDirectory))
                missingArgs.Add("directory path for the result layer");

            // Guid.Empty is rejected because LayerGuid identifies the layer to create.
            if (newLayerGuid == Guid.Empty)
                missingArgs.Add("guid for the result layer");

            // Zero is rejected as well as negatives, so a pixel size of 0.0 fails.
            if (pixelSize <= 0)
                missingArgs.Add("positive pixel size");

            // Indices are zero-based: 0 is accepted and only negatives are reported.
            if (row < 0)
                missingArgs.Add("row index");

            if (col < 0)
                missingArgs.Add("column index");

            if (plane < 0)
                missingArgs.Add("plane index");

            if (channel < 0)
                missingArgs.Add("channel index");

            if (defaultUnit == null)
                missingArgs.Add("default unit");

            // Only None is rejected; any other value is accepted as given.
            if (featureOptions == Avizo2DFeatureOptions.None)
                missingArgs.Add("supported feature options");

            if (missingArgs.Count > 0)
                throw new ArgumentException("A tile recipe processing job must define following arguments: " + string.Join(", ", missingArgs) + ".");
            

            // This constructor never sets ImageFilePathList or CombinedMeasureFilePath, so both
            // stay null. Row, Column, Plane, Channel and PixelSize have public setters, so the
            // checks above hold only at construction.
            this.ImageFilePath = tileFilePath;
            this.RecipeFilePath = recipeFilePath;
            this.MeasureName = measureName;
            this.VisualizeAOI = visualizeAOI;
            this.OutputDirectory = outputDirectory;
            this.LayerGuid = newLayerGuid;
            this.IsPixelFormatDirty = isPixelFormatDirty;
            this.PixelSize = pixelSize;
            this.Row = row;
            this.Column = col;
            this.Plane = plane;
            this.Channel = channel;
            this.DefaultUnit = defaultUnit;
            this.FeatureOptions = featureOptions;
            this.CancelToken = cancelToken;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TileRecipeProcessingJob"/> class.
        /// </summary>
        /// <param name="tileFilePathList">The list of path to the tile(s).</param>
        /// <param name="recipeFilePath">The path of the recipe to be processed on this image.</param>
        /// <param name="measureName">Name of measure which contains processing results.</param>
        /// <param name="visualizeAOI">A value indicating whether to visualize AOI or not.</param>
        /// <param name="outputDirectory">The path where result layer should be saved.</param>
        /// <param name="newLayerGuid">The guid for the result layer.</param>
        /// <param name="isPixelFormatDirty">A boolean to flag to dirty whether layer is dirty (chances are that pixel formate is not uint8).</param>
        /// <param name="pixelSize">The pixel size of the layer.</param>
        /// <param name="row">The row index of the tile to process.</param>
        /// <param name="col">The column index of the tile to process.</param>
        /// <param name="plane">The z-plane index of the tile to process.</param>
        /// <param name="channel">The channel index of the tile to process.</param>
        /// <param name="combinedMeasureFilePath">Specifies the path of the output combined measure</param>
        /// <param name="defaultUnit">The default linear unit of pixel sizes.</param>
        /// <param name="featureOptions">A value indicating the value indicating the metric output for Avizo 2D</param>
        /// <param name="cancelToken">The token used to request cancellation.</param>
        public TileRecipeProcessingJob(IList<string> tileFilePathList, string recipeFilePath, string measureName, bool visualizeAOI, string outputDirectory, Guid newLayerGuid,
            bool isPixelFormatDirty, double pixelSize, int row, int col, int plane, int channel, string combinedMeasureFilePath, LinearUnit defaultUnit, Avizo2DFeatureOptions featureOptions, CancellationToken cancelToken)
        {
            IList<string> missingArgs = new List<string>();
            // A null or empty list is rejected here. Without this check, First() below would
            // throw. Individual entries are not checked, so a list holding a blank path passes.
            if (tileFilePathList == null || tileFilePathList.Count == 0)
                missingArgs.Add("path to tiles images to process");

            if (string.IsNullOrWhiteSpace(recipeFilePath))
                missingArgs.Add("path to recipe file");

            if (string.IsNullOrWhiteSpace(outputDirectory))
                missingArgs.Add("directory path for the result layer");

            if (newLayerGuid == Guid.Empty)
                missingArgs.Add("guid for the result layer");

            if (pixelSize <= 0)
                missingArgs.Add("positive pixel size");

            if (row < 0)
                missingArgs.Add("row index");

            if (col < 0)
                missingArgs.Add("column index");

            if (plane < 0)
                missingArgs.Add("plane index");

            if (channel < 0)
                missingArgs.Add("channel index");

            if (defaultUnit == null)
                missingArgs.Add("default unit");

            if (featureOptions == Avizo2DFeatureOptions.None)
                missingArgs.Add("supported feature options");

            if (missingArgs.Count > 0)
                throw new ArgumentException("A tile recipe processing job must define following arguments: " + string.Join(", ", missingArgs) + ".");
            
            this.ImageFilePathList = tileFilePathList;
            // The first entry is copied to ImageFilePath, so that property is set whichever
            // constructor builds the job. For ["a.tif", "b.tif"] it is "a.tif".
            this.ImageFilePath = tileFilePathList.First();
            // combinedMeasureFilePath is not validated and may be null or empty.
            this.CombinedMeasureFilePath = combinedMeasureFilePath;
            this.RecipeFilePath = recipeFilePath;
            this.MeasureName = measureName;
            this.VisualizeAOI = visualizeAOI;
            this.OutputDirectory = outputDirectory;
            this.LayerGuid = newLayerGuid;
            this.IsPixelFormatDirty = isPixelFormatDirty;
            this.PixelSize = pixelSize;
            this.Row = row;
            this.Column = col;
            this.Plane = plane;
            this.Channel = channel;
            this.DefaultUnit = defaultUnit;
            this.FeatureOptions = featureOptions;
            this.CancelToken = cancelToken;
        }

        #endregion Constructors

    }
}
