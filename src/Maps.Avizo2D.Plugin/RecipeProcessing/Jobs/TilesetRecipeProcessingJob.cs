using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data.Job;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Jobs
{
    /// <summary>
    /// The connection service field has no [DataMember], so a deserialized job holds no service
    /// until Initialize is called on it.
    /// </summary>
    [KnownType(typeof(JobBase))]
    [DataContract(IsReference = true)]
    public sealed class TilesetRecipeProcessingJob : JobBase, ILayerRecipeProcessingJob
    {
        /// <summary>
        /// Gets the AvizoConnectionService.
        /// </summary>
        IAvizo2DConnectionService a2dConnectionService;

        /// <summary>
        /// Gets the path to the recipe file on disk.
        /// </summary>
        [DataMember]
        public string RecipeFilePath { get; private set; }

        /// <summary>
        ///  Gets or sets the path to the directory being used to save output.
        /// </summary>
        [DataMember]
        public string OutputDirectory { get; set; }

        /// <summary>
        ///  Gets the input layer guid.
        /// </summary>
        [DataMember]
        public Guid LayerGuid { get; private set; }

        /// <summary>
        ///  Gets or sets the output layer guid.
        /// </summary>
        [DataMember]
        public Guid ResultLayerGuid { get; set; }

        /// <summary>
        /// Gets the pixel size the image.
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
        /// Gets a value indicating whether indicating the metric output to Avizo 2D.
        /// </summary>
        [DataMember]
        public Avizo2DFeatureOptions FeatureOptions { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TilesetRecipeProcessingJob"/> class.
        /// </summary>
        /// <param name="a2dConnectionService">The connection service used to check the state of the connection.</param>
        /// <param name="recipeFilePath">The recipe file path.</param>
        /// <param name="measureName">Name of measure which contains processing results.</param>
        /// <param name="visualizeAOI">A value indicating whether to visualize AOI or not.</param>
        /// <param name="inputLayerGuid">The GUID of the input layer.</param>
        /// <param name="pixelSize">The pixel size of input layer.</param>
        /// <param name="featureOptions">A value indicating the value indicating the metric output for Avizo 2D</param>
        /// <exception cref="ArgumentException">One of the required argument was not specified.</exception>
        public TilesetRecipeProcessingJob(IAvizo2DConnectionService a2dConnectionService, string recipeFilePath, string measureName, bool visualizeAOI, Guid inputLayerGuid, 
            double pixelSize, Avizo2DFeatureOptions featureOptions)
        {
            // Argument problems are collected and thrown first. A null connection service is
            // reported, as ArgumentNullException, only once every other argument passes.
            IList<string> missingArgs = new List<string>();
            if (string.IsNullOrWhiteSpace(recipeFilePath))
                missingArgs.Add("path to recipe file");

            if (inputLayerGuid == Guid.Empty)
                missingArgs.Add("guid for the input layer");

            if (pixelSize <= 0)
                missingArgs.Add("positive pixel size");

            if (featureOptions == Avizo2DFeatureOptions.None)
                missingArgs.Add("supported feature options");

            if (missingArgs.Count > 0)
                throw new ArgumentException("A tile recipe processing job must define following arguments: " + string.Join(", ", missingArgs) + ".");

            if (a2dConnectionService == null)
                throw new ArgumentNullException("a2dConnectionService", "Avizo2DConnectionService should not be null at job initialization.");

            this.RecipeFilePath = recipeFilePath;
            this.MeasureName = measureName;
            this.VisualizeAOI = visualizeAOI;
            this.LayerGuid = inputLayerGuid;
            this.PixelSize = pixelSize;
            // The result layer and output directory start as Guid.Empty and an empty string.
            // Unlike the inputs, they have public setters.
            this.ResultLayerGuid = Guid.Empty;
            this.OutputDirectory = string.Empty;
            this.FeatureOptions = featureOptions;
            this.PluginGuid = PluginGuidHolder.Guid;
            this.IsScheduled = true;
            this.JobState = JobState.Stopped;

            // This must run after the fields are set. It gives CanBeStarted and ErrorMessage their
            // values from the current connection state straight away, instead of waiting for the
            // first state change.
            this.Initialize(a2dConnectionService);
        }

        #region Internal Methods

        /// <summary>
        /// Initializes this instance of <see cref="TilesetRecipeProcessingJob"/>.
        /// </summary>
        /// <param name="a2dConnectionService">Connection service to check the state of the connection and modify error message and start button.</param>
        public void Initialize(IAvizo2DConnectionService a2dConnectionService)
        {
            this.a2dConnectionService = a2dConnectionService;
            // Removing the handler before adding it means repeated Initialize calls on the same
            // service leave exactly one subscription. Without the removal, UpdateMessages would
            // run once per call on every state change.
            this.a2dConnectionService.CurrentStateChanged -= A2dConnectionService_CurrentStateChanged;
            this.a2dConnectionService.CurrentStateChanged += A2dConnectionService_CurrentStateChanged;
            // Connection must be non-null here, since its State is read immediately.
            this.UpdateMessages(a2dConnectionService.CurrentState, a2dConnectionService.Connection.State);
        }

        /// <summary>
        /// Handles the CurrentStateChanged event of the connection service.
        /// </summary>
        private void A2dConnectionService_CurrentStateChanged(object sender, ServiceState e)
        {
            // The event carries only the service state, so the connection state is read from the
            // stored service when the event arrives.
            this.UpdateMessages(e, this.a2dConnectionService.Connection.State);
        }

        /// <summary>
        /// Updates the message and start button based on application's state and connection state
        /// </summary>
        /// <param name="currentState"> The Current state of the application.</param>
        /// <param name="connectionState"> The Current state on the connection.</param>
        private void UpdateMessages(ServiceState currentState, Common.TcpConnection.ConnectionState connectionState)
        {
            // Service state None wins: starting is blocked whatever the connection state is.
            // Otherwise only a connection Error blocks starting. Any other connection state allows
            // starting and clears the message.
            switch (currentState)
            {
                case ServiceState.None:
                    this.CanBeStarted = false;
                    this.ErrorMessage = Avizo2DConstants.ConnectivityDisabledMessage;
                    return;
                default:
                    switch (connectionState)
                    {
                        case Common.TcpConnection.ConnectionState.Error:
                            this.CanBeStarted = false;
                            this.ErrorMessage = Avizo2DConstants.ConnectivityFailedMessage;
                            break;
                        default:
                            this.CanBeStarted = true;
                            this.ErrorMessage = null;
                            break;
                    }
                    break;
            }
        }
        #endregion
    }
}
