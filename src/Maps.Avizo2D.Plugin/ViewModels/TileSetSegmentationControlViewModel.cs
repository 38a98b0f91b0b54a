namespace Maps.Avizo2D.Plugin.ViewModels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Threading.Tasks;
    using Maps.Avizo.Common.Locator;
    using Maps.Avizo2D.Plugin.Configuration;
    using Maps.Avizo2D.Plugin.Configuration.Interfaces;
    using Maps.Avizo2D.Plugin.Protocol.Interfaces;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.Manager;
    using Maps.Plugins.ViewModels;
    using Maps.Plugins.ViewModels.Validation.Base;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using PerseusCommon = Maps.Common.Services;

    /// <summary>
    /// The 2D segmentation view model.
    /// </summary>
    /// <seealso cref="Maps.Plugins.ViewModels.ViewModelBase" />
    public sealed class TileSetSegmentationControlViewModel : ValidationViewModelBase
    {
        /// <summary>
        /// The configuration.
        /// </summary>
        private readonly IAvizo2DConfiguration avizo2DConfiguration;

        /// <summary>
        /// The dialog service.
        /// </summary>
        private readonly IDialogService dialogService;

        /// <summary>
        /// The Avizo 2D exchange protocol.
        /// </summary>
        private readonly IA2DExchangeProtocol a2dExchangeProtocol;

        /// <summary>
        /// The selection service.
        /// </summary>
        private readonly ISelectionService selectionService;

        /// <summary>
        /// The Avizo2D parameters cache.
        /// </summary>
        private readonly ITileLayerDataCache<Avizo2DLayerParameters> avizo2DParametersCache;

        /// <summary>
        /// The microscope manager.
        /// </summary>
        private readonly IMicroscopeManager microscopeManager;

        /// <summary>
        /// Flag to determine if changed to properties can be awaited.
        /// </summary>
        private readonly bool propertyChangedAwaitable;

        /// <summary>
        /// Current working tile layer.
        /// </summary>
        private ITileLayer currentTileLayer;

        /// <summary>
        /// Parameters of the current working tile layer.
        /// </summary>
        private Avizo2DLayerParameters currentTileLayerParameters;

        /// <summary>
        /// Initializes a new instance of the <see cref="TileSetSegmentationControlViewModel"/> class.
        /// </summary>
        /// <param name="avizo2DConfiguration">The 2D configuration.</param>
        /// <param name="avizo2DParametersCache">The Avizo2D parameters cache.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="awaitable">Indicates if changing the connection should be done asynchronously.</param>
        public TileSetSegmentationControlViewModel(
            IAvizo2DConfiguration avizo2DConfiguration,
            ITileLayerDataCache<Avizo2DLayerParameters> avizo2DParametersCache,
            IAvizo2DSettings settings,
            bool awaitable = false)
        {
            this.avizo2DConfiguration = avizo2DConfiguration;
            this.dialogService = PerseusCommon.MapsServices.GetService<IDialogService>();
            // The protocol must exist before the refresh at the end of the constructor, which
            // starts the connection probe.
            this.a2dExchangeProtocol = FactoryLocator.Current.GetService<IA2DExchangeProtocolFactory>().CreateExchangeProtocol(settings);

            // Selection service
            this.selectionService = PerseusCommon.MapsServices.GetService<ISelectionService>();
            this.selectionService.CurrentLayerChanged += this.SelectionService_CurrentLayerChanged;

            // Microscope manager
            this.microscopeManager = PerseusCommon.MapsServices.GetService<IMicroscopeManager>();
            this.microscopeManager.ConnectionStateChanged += this.MicroscopeManager_ConnectionStateChanged;

            // Set before the initial refresh, which reads it to decide whether to wait.
            this.propertyChangedAwaitable = awaitable;
            this.avizo2DParametersCache = avizo2DParametersCache;

            this.BrowseForSegmentationFileCommand = Command.CreateCommand(
                "BrowseForSegmentationFileCommand",
                param => this.BrowseForSegmentationFile());

            // Validation rule(s) for input fields
            this.Rules.Add(
                nameof(this.RecipeFilePath),
                () =>
                    "The specified file does not exist.",
                    this.RecipeFilePathExists);

            // Both path rules are keyed on RecipeFilePath, so either message can show for the same
            // field.
            this.Rules.Add(
                nameof(this.RecipeFilePath),
                () =>
                    "The specified path must be a HXISP file.",
                    this.RecipeFilePathIsHxisp);

            // Keyed on the property itself, so raising CanConnectToAvizo reruns this rule.
            this.Rules.Add(
                nameof(this.CanConnectToAvizo),
                () =>
                    "Could not establish a connection with Avizo2D application.",
                    () => this.CanConnectToAvizo);

            // Raising ResolutionOk reruns this rule against a freshly computed value.
            this.Rules.Add(
                nameof(this.ResolutionOk),
                () =>
                    "Tile set with resolution over 8K x 8K cannot be processed by Avizo2D.",
                    () => this.ResolutionOk);

            // At this point no layer is selected, so the path is null and the resolution rule
            // passes; only the connection probe yields a real result.
            this.RefreshTileLayerSegmentationControl();
        }

        /// <summary>
        /// Gets a value indicating whether this instance can connect to the Avizo server.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public bool CanConnectToAvizo { get; private set; }

        /// <summary>
        /// Gets a value indicating whether tile set resolution is suitable for Avizo2D.
        /// </summary>
        /// <value><c>true</c> if resolution is 8K x 8K or bellow this value; otherwise <c>false</c>.</value>
        public bool ResolutionOk => this.VerifyResolution();

        /// <summary>
        /// Gets the command to browse to the segmentation file.
        /// </summary>
        public Command BrowseForSegmentationFileCommand { get; }

        /// <summary>
        /// Gets or sets the HXISP recipe file location.
        /// </summary>
        public string RecipeFilePath
        {
            get
            {
                // The path lives in the cached per-layer parameters, so it follows the selected
                // layer and is null before any tile layer is selected.
                return this.currentTileLayerParameters?.RecipeFilePath;
            }

            set
            {
                // Without current layer parameters the value is discarded. Assigning the same
                // value raises no notification.
                if (this.currentTileLayerParameters != null
                    && this.currentTileLayerParameters.RecipeFilePath != value)
                {
                    this.currentTileLayerParameters.RecipeFilePath = value;
                    this.OnPropertyChanged(nameof(this.RecipeFilePath));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the segmentation settings of the current layer can be edited.
        /// </summary>
        public bool IsEnabled =>
            this.currentTileLayer != null &&
            this.CanConnectToAvizo &&
            !this.currentTileLayer.AllTilesAreAcquired &&
            this.microscopeManager != null && this.microscopeManager.ConnectionState == MicroscopeConnectionState.Standby;

        /// <summary>
        /// Action for browsing for a segmentation file.
        /// </summary>
        private void BrowseForSegmentationFile()
        {
            // The current layer's parameters supply the initially selected file, so a tile layer
            // must be selected before this runs.
            var result = this.dialogService.PromptForOpenFile(
                "Select recipe file pathfolder",
                !string.IsNullOrWhiteSpace(this.avizo2DConfiguration.DefaultRecipeDirectory)
                ? this.avizo2DConfiguration.DefaultRecipeDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.MyComputer),
                this.currentTileLayerParameters.RecipeFilePath,
                "HXISP files (*.hxisp)|*.hxisp",
                "hxisp");
            // On cancel the stored path is left unchanged. Assigning through the property raises
            // the change that reruns both path rules.
            if (result.Result == MessageDialog.Result.Ok)
            {
                this.RecipeFilePath = result.SelectedFilename;
            }
        }

        /// <summary>
        /// Rule for recipe file path.
        /// </summary>
        /// <returns><c>true</c> if file path is hxisp; otherwize <c>false</c>.</returns>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1313:Parameter names must begin with lower-case letter", Justification = "Reviewed.")]
        private bool RecipeFilePathIsHxisp()
        {
            // An empty or null path passes, so having no recipe is not a validation error. Only a
            // non-empty path must end in .hxisp, in any letter case.
            return string.IsNullOrEmpty(RecipeFilePath) ||
                Path.GetExtension(RecipeFilePath).Equals(".hxisp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rule for recipe file path.
        /// </summary>
        /// <returns><c>true</c> if file path exists; otherwize <c>false</c>.</returns>
        [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1313:Parameter names must begin with lower-case letter", Justification = "Reviewed.")]
        private bool RecipeFilePathExists()
        {
            // As with the extension rule, an empty path passes and only a non-empty path is
            // checked on disk.
            return string.IsNullOrEmpty(RecipeFilePath) || File.Exists(RecipeFilePath);
        }

        /// <summary>
        /// Determines if the given tile set is suitable for Avizo2D segmentation.
        /// </summary>
        /// <returns><c>true</c> if tile set resolution is width/height is below or is 8192 pixels; otherwize <c>false</c>.</returns>
        private bool VerifyResolution()
        {
            int width = 0;
            int height = 0;

            // With no current tile layer, width and height stay 0 and the rule passes.
            this.currentTileLayer?.GetScanResolution(out width, out height);

            // Both limits are inclusive: 8192 x 8192 passes, while 8193 x 100 fails.
            return (width <= 8192) && (height <= 8192);
        }

        /// <summary>
        /// Used to refresh all the rules about the TileLayer following the sample.
        /// </summary>
        private void RefreshTileLayerSegmentationControl()
        {
            // Path and resolution are raised first so their rules update at once while the
            // connection check runs in the background.
            this.OnPropertyChanged(nameof(this.RecipeFilePath));
            this.OnPropertyChanged(nameof(this.ResolutionOk));

            if (this.propertyChangedAwaitable)
            {
                // In awaitable mode this blocks until the connection probe and its continuation
                // finish. The continuation only queues the notifications through BeginInvoke, so
                // they may still be pending when Wait returns.
                this.PropertyChangedTask().Wait();
            }
            else
            {
                // The task is not observed here. The probe result arrives later and is announced
                // through the dispatcher.
                this.PropertyChangedTask();
            }
        }

        /// <summary>
        /// Property changed task.
        /// </summary>
        /// <returns>A <see cref="Task"/>  .</returns>
        [SuppressMessage(
            "Critical Code Smell",
            "S2066:Method overrides should not call their base implementation",
            Justification = "This is a design pattern, the ViewModel must notify that the all properties invalidated.")]
        private Task PropertyChangedTask()
        {
            // The probe runs on the thread pool, so CanConnectToAvizo is assigned off the UI
            // thread. ContinueWith runs even if the probe throws; the property then keeps its
            // previous value and the notifications are still raised.
            return Task.Run(() => this.CanConnectToAvizo = this.a2dExchangeProtocol.CanConnectToAvizo())
                .ContinueWith(t =>
                {
                    PerseusCommon.MapsServices.GetService<IDispatcherService>()
                        .BeginInvoke(() =>
                        {
                            // IsEnabled depends on CanConnectToAvizo, so both are raised together.
                            this.OnPropertyChanged(nameof(this.CanConnectToAvizo));
                            this.OnPropertyChanged(nameof(this.IsEnabled));
                        });
                });
        }

        /// <summary>
        /// Handles the CurrentLayerChanged event of the SelectionService control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// A <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            var newLayer = this.selectionService.CurrentLayer as ITileLayer;
            // Selecting a non-tile layer, or nothing, keeps the previous tile layer and its
            // parameters.
            if (newLayer != null)
            {
                // Sets the current layer
                if (this.currentTileLayer != null)
                {
                    // The old layer is detached first so its events no longer update this view
                    // model after the switch.
                    this.currentTileLayer.AllTilesAreAcquiredChanged -= this.CurrentTileLayer_AllTilesAreAcquiredChanged;
                    this.currentTileLayer.PropertyChanged -= this.CurrentTileLayer_ParameterChanged;
                }

                // The parameters are looked up after this assignment because the cache is keyed by
                // the new layer.
                this.currentTileLayer = newLayer;

                if (this.currentTileLayer != null)
                {
                    this.currentTileLayer.AllTilesAreAcquiredChanged += this.CurrentTileLayer_AllTilesAreAcquiredChanged;
                    this.currentTileLayer.PropertyChanged += this.CurrentTileLayer_ParameterChanged;
                }

                // Sets the current parameters
                this.currentTileLayerParameters = this.avizo2DParametersCache.GetOrCreateParameters(this.currentTileLayer);

                // Refresh UI items belonging to this layer
                this.RefreshTileLayerSegmentationControl();
            }
        }

        /// <summary>
        /// Handles the ConnectionStateChanged event of the MicroscopeManager control.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// A <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            // IsEnabled requires the microscope to be in Standby.
            this.OnPropertyChanged(nameof(this.IsEnabled));
        }

        /// <summary>
        /// Handles property changes of the current task.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// A <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void CurrentTileLayer_ParameterChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // ResolutionOk is recomputed on every read, so raising its change is enough to rerun
            // the rule. Other layer property changes are ignored.
            if (e.PropertyName == nameof(ITileLayer.TilePixelHeight) || e.PropertyName == nameof(ITileLayer.TilePixelWidth))
            {
                this.OnPropertyChanged(nameof(this.ResolutionOk));
            }
        }

        /// <summary>
        /// Handles all acquisitions changes of the current task.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// A <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void CurrentTileLayer_AllTilesAreAcquiredChanged(object sender, EventArgs e)
        {
            // IsEnabled is false once all tiles of the current layer are acquired.
            this.OnPropertyChanged(nameof(this.IsEnabled));
        }
    }
}
