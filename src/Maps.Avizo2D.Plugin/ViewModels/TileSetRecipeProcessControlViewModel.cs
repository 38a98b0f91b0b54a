using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System;
using Maps.Avizo2D.Plugin.Configuration;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Microscope;
using Maps.Avizo2D.Plugin.Service.Helpers;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo.Common.Locator;
using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.TcpConnection;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Validation.Base;
using SystemInterface.IO;
using SystemWrapper.IO;
using MCommand = Maps.Plugins.ViewModels.MapsCommand;

namespace Maps.Avizo2D.Plugin.ViewModels
{
    /// <summary>
    /// View Model for TileSetRecipeProcessControl.
    /// </summary>
    /// <seealso cref="ValidationViewModelBase" />
    [SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Set of dependencies required to implement requirement.")]
    public sealed class TileSetRecipeProcessControlViewModel : ValidationViewModelBase
    {
        #region Fields

        /// <summary>
        /// The Amira-Avizo2D configuration.
        /// </summary>
        private readonly IAvizo2DConfiguration avizo2DConfiguration;

        /// <summary>
        /// The Amira-Avizo2D connection service.
        /// </summary>
        private readonly IAvizo2DConnectionService avizo2DConnectionService;

        /// <summary>
        /// The Avizo2D tile layer data cache.
        /// </summary>
        private readonly ITileLayerDataCache<Avizo2DLayerParameters> avizo2DParametersCache;

        /// <summary>
        /// The file wrapper.
        /// </summary>
        private readonly IFile fileWrapper;

        /// <summary>
        /// The job director.
        /// </summary>
        private readonly IAcquisitionJobDirector jobDirector;

        /// <summary>
        /// The layer lock service.
        /// </summary>
        private readonly ILayerLockService layerLockService;

        /// <summary>
        /// The path wrapper.
        /// </summary>
        private readonly IPath pathWrapper;

        /// <summary>
        /// The selection service.
        /// </summary>
        private readonly ISelectionService selectionService;

        /// <summary>
        /// The current tile layer.
        /// </summary>
        private ITileLayer currentTileLayer;

        /// <summary>
        /// The current tile layer parameters.
        /// </summary>
        private Avizo2DLayerParameters currentTileLayerParameters;

        /// <summary>
        /// Indicates that recipe processing job is running.
        /// </summary>
        private bool isRecipeProcessingRunning;

        /// <summary>
        /// Measure list combo box tooltip.
        /// </summary>
        private string measureListComboBoxTooltip;

        /// <summary>
        /// Reload measure list button tooltip.
        /// </summary>
        private string reloadMeasureListButtonTooltip;

        /// <summary>
        /// The dialog service.
        /// </summary>
        private readonly IDialogService dialogService;

        /// <summary>
        /// The microscope manager.
        /// </summary>
        private readonly IMicroscopeManager microscopeManager;

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating that the user can edit layer parameters.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if parameters can be modified; <see langword="false" /> otherwise.
        /// </value>
        public bool CanEditParameters => IsTileLayerEditable && avizo2DConnectionService.Connection.State != ConnectionState.Connected;

        /// <summary>
        /// Gets a value indicating that the tile layer is editable.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if the tile layer is editable; <see langword="false" /> otherwise.
        /// </value>
        public bool IsTileLayerEditable
        {
            get
            {
                // Checks run left to right, so a null layer is rejected before the lock service is
                // indexed by its Guid. ResolutionOk is included, so an oversized tile set is never
                // editable.
                return currentTileLayer != null
                       && !currentTileLayer.HasAcquiredTiles
                       && !layerLockService[currentTileLayer.Guid].IsLocked
                       && ResolutionOk;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this view is enabled (i.e. can be modified by the user).
        /// </summary>
        /// <value>
        /// <see langword="true" /> if this can update the selected measure; <see langword="false" /> otherwise.
        /// </value>
        public bool IsEnabled
        {
            get
            {
                // Without a matching microscope manager the lifted comparison is false, so the
                // view stays disabled.
                return CanEditParameters && microscopeManager?.ConnectionState == MicroscopeConnectionState.Ready;
            }
        }

        /// <summary>
        /// Gets a value indicating that the Amira-Avizo2D configuration is valid.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if the configuration is valid; <see langword="false" /> otherwise.
        /// </value>
        public bool IsConfigurationValid
        {
            get
            {
                return avizo2DConnectionService.Connection.IsConfigurationValid;
            }
        }

        /// <summary>
        /// Gets a value indicating if there is a job for the current tile layer running.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if there a job for this tile layer is running; <see langword="false" /> otherwise.
        /// </value>
        public bool IsTileLayerJobRunning
        {
            get
            {
                // Only a running tile-layer job on this very layer counts. Any other kind of job,
                // or a job on another layer, gives false.
                return jobDirector.State == JobState.Running
                       && jobDirector.CurrentJob is ITileLayerJob job && currentTileLayer != null && job.TileLayerGuid == currentTileLayer.Guid;
            }
        }

        /// <summary>
        /// Gets the list of measures.
        /// </summary>
        /// <value>The list of measures.</value>
        public System.Collections.Generic.ICollection<string> MeasureList
        {
            get
            {
                System.Collections.Generic.IList<string> measureList =
                    avizo2DConnectionService.Connection.InstanceSettings.MeasuresList;
                // With no list from the instance, a new list holding only the None group is built
                // on every read. Otherwise the instance's own list object is returned.
                if (measureList == null)
                {
                    measureList = new System.Collections.Generic.List<string>();
                    measureList.Add(Avizo2DConstants.NoneMeasureGroup);
                }

                return measureList;
            }
        }

        /// <summary>
        /// Gets a value indicating whether if tile layer's size is below the set maximum.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if tile layer's size is below the set maximum; <see langword="false" /> otherwise.
        /// </value>
        public bool ResolutionOk
        {
            get
            {
                // A fully acquired layer passes regardless of configuration. Otherwise the
                // configuration must be valid and the tile set small enough.
                return (currentTileLayer != null && currentTileLayer.AllTilesAreAcquired)
                       || (IsConfigurationValid && VerifyResolution());
            }
        }

        /// <summary>
        /// Gets a value indicating whether is a new connection from Amira-Avizo2D is possible.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if a connection from Amira-Avizo2D can be established; <see langword="false" /> otherwise.
        /// </value>
        public bool CanConnectToAvizo
        {
            get
            {
                return !IsTileLayerEditable || avizo2DConnectionService.Connection.State != ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Gets a value indicating whether Amira-Avizo2D is currently loading the measure list.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if Amira-Avizo2D is loading measure list; <see langword="false" /> otherwise.
        /// </value>
        public bool IsLoadingMeasures
        {
            get
            {
                // The loading state lives on a static helper, so every instance sees the same
                // flag.
                return Avizo2DConnectionServiceHelpers.IsLoadingMeasures;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the recipe processing is running.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if recipe processing is running; <see langword="false" /> otherwise.
        /// </value>
        public bool IsRecipeProcessingRunning
        {
            get
            {
                return isRecipeProcessingRunning;
            }

            private set
            {
                if (value != isRecipeProcessingRunning)
                {
                    isRecipeProcessingRunning = value;
                    OnPropertyChanged(nameof(IsRecipeProcessingRunning));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating that the user can select the measure to use.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if measure selection is allowed; <see langword="false" /> otherwise.
        /// </value>
        public bool CanSelectMeasure
        {
            get
            {
                return IsEnabled && !IsLoadingMeasures && !IsTileLayerJobRunning;
            }
        }

        /// <summary>
        /// Gets a value indicating that the user can modify recipe file.
        /// </summary>
        /// <value>
        ///   <see langword="true" /> if the user can modify recipe file; <see langword="false" />  otherwise.
        /// </value>
        public bool CanBrowseForRecipeProcessFile
        {
            get { return IsEnabled && !IsTileLayerJobRunning; }
        }

        /// <summary>
        /// Gets the measure list tooltip.
        /// </summary>
        /// <Remarks>
        /// The measure group can be in multiple states: not logged in to the Amira-Avizo2D server,
        /// logged in, but the list of measures is being loaded, or waiting for the user action.
        /// <seealso cref="MeasureGroupTooltip" />
        /// </Remarks>
        /// <value>The measure list tooltip.</value>
        public string MeasureListComboBoxTooltip
        {
            get
            {
                return this.measureListComboBoxTooltip;
            }

            private set
            {
                // Equals is called on the stored value, so the field must be non-null before the
                // first assignment. The constructor seeds it.
                if (measureListComboBoxTooltip.Equals(value))
                {
                    return;
                }

                measureListComboBoxTooltip = value;
                OnPropertyChanged(nameof(MeasureListComboBoxTooltip));
            }
        }

        /// <summary>
        /// Gets or sets the recipe file path.
        /// </summary>
        /// <value>The recipe file path.</value>
        public string RecipeFilePath
        {
            get
            {
                return currentTileLayerParameters?.RecipeFilePath;
            }

            set
            {
                // Without layer parameters the value is dropped silently. Otherwise the path is
                // written into the parameters object the cache returned for the current layer.
                if (currentTileLayerParameters == null || currentTileLayerParameters.RecipeFilePath == value)
                {
                    return;
                }

                currentTileLayerParameters.RecipeFilePath = value;
                OnPropertyChanged(nameof(RecipeFilePath));
            }
        }

        /// <summary>
        /// Gets the reload measure button tooltip.
        /// </summary>
        /// <Remarks>
        /// The reload group can be in multiple states: not logged in to the avizo 2D server,
        /// logged in, but the list of measures is being loaded, or waiting for the user action.
        /// <seealso cref="MeasureGroupTooltip" />
        /// </Remarks>
        /// <value>The reload measure button tooltip.</value>
        public string ReloadMeasureListButtonTooltip
        {
            get
            {
                return reloadMeasureListButtonTooltip;
            }

            private set
            {
                if (reloadMeasureListButtonTooltip.Equals(value))
                {
                    return;
                }

                reloadMeasureListButtonTooltip = value;
                OnPropertyChanged(nameof(ReloadMeasureListButtonTooltip));
            }
        }

        /// <summary>
        /// Gets or sets the measure used when merging the result images.
        /// </summary>
        /// <value>The measure.</value>
        public string SelectedMeasure
        {
            get
            {
                return currentTileLayerParameters?.SelectedMeasure;
            }

            set
            {
                // Same rule as RecipeFilePath: the value is ignored without parameters and is
                // stored on the current layer's parameters object.
                if (currentTileLayerParameters == null || currentTileLayerParameters.SelectedMeasure == value)
                {
                    return;
                }

                currentTileLayerParameters.SelectedMeasure = value;
                OnPropertyChanged(nameof(SelectedMeasure));
            }
        }

        /// <summary>
        /// Gets the browse for recipe process command.
        /// </summary>
        /// <value>Command used to open a file selection window for the recipe process.</value>
        public IMapsCommand BrowseForRecipeProcessFileCommand { get; }

        /// <summary>
        /// Gets the reload measure list command.
        /// </summary>
        public IMapsCommand ReloadMeasureListCommand { get; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="TileSetRecipeProcessControlViewModel" /> class.
        /// </summary>
        /// <param name="avizo2DConfiguration">The avizo 2D configuration.</param>
        /// <param name="avizo2DParametersCache">The avizo2D parameters cache.</param>
        /// <param name="avizo2DConnectionService">The avizo 2D connection service.</param>
        /// <param name="file">The file wrapper.</param>
        /// <param name="path">The path wrapper.</param>
        public TileSetRecipeProcessControlViewModel(
            IAvizo2DConfiguration avizo2DConfiguration,
            ITileLayerDataCache<Avizo2DLayerParameters> avizo2DParametersCache,
            IAvizo2DConnectionService avizo2DConnectionService,
            IFile file = null,
            IPath path = null)
        {
            // Null arguments fall back to wrappers over the real file system.
            fileWrapper = file ?? new FileWrap();
            pathWrapper = path ?? new PathWrap();

            this.avizo2DConfiguration = avizo2DConfiguration;
            this.avizo2DParametersCache = avizo2DParametersCache;

            this.avizo2DConnectionService = avizo2DConnectionService;
            this.avizo2DConnectionService.CurrentStateChanged += Connection_CurrentStateChanged;
            this.avizo2DConnectionService.Connection.InstanceSettingsChanged += Connection_SettingsChanged;
            this.avizo2DConnectionService.Connection.InstanceSettings.PropertyChanged += Avizo2DInstanceSettings_PropertyChanged;
            // The helper's event is static, so it keeps this instance reachable until OnDispose
            // removes the handler.
            Avizo2DConnectionServiceHelpers.IsLoadingMeasuresChanged += Avizo2DConnectionServiceHelpers_IsLoadingMeasuresChanged;

            dialogService = MapsServices.GetService<IDialogService>();

            // Only a microscope manager belonging to one of the dependency plugin ids is used.
            // There may be none, hence the null checks here and in OnDispose.
            microscopeManager = MapsServices.GetServices<IMicroscopeManager>()
                .FirstOrDefault(mm => MicroscopeDependencies.PluginIds.Contains(mm.PluginGuid));
            if (microscopeManager != null)
            {
                microscopeManager.ConnectionStateChanged +=
                    MicroscopeManager_ConnectionStateChanged;
            }

            ILayersManagerService layersManager = MapsServices.GetService<ILayersManagerService>();
            layersManager.TileLayerReset += LayersManagerService_TileLayerReset;

            selectionService = MapsServices.GetService<ISelectionService>();
            selectionService.CurrentLayerChanged += SelectionService_CurrentLayerChanged;

            jobDirector = MapsServices.GetService<IAcquisitionJobDirector>();
            jobDirector.JobStarted += JobDirector_CurrentJobChanged;

            layerLockService = MapsServices.GetService<ILayerLockService>();
            layerLockService.LockChanged += LayerLockService_LockChanged;

            IRecipeProcessingService recipeProcessingService = FactoryLocator.Current.GetService<IRecipeProcessingService>();
            recipeProcessingService.JobStateChanged += RecipeProcessingService_JobStateChange;
            // The initial state goes straight into the field, so no notification is raised during
            // construction.
            isRecipeProcessingRunning = recipeProcessingService.VerifyRecipeProcessingJobsRunning();

            // The view model listens to its own notifications to cascade derived properties. This
            // must be attached before CurrentTileLayer is set below.
            PropertyChanged += TileSetRecipeProcessControlViewModel_PropertyChanged;

            BrowseForRecipeProcessFileCommand = new MCommand(
                _ => BrowseForRecipeProcessFile(),
                _ => CanBrowseForRecipeProcessFile,
                nameof(BrowseForRecipeProcessFileCommand));

            // The can-execute predicate also updates both tooltips, so every re-query of the
            // command can change them.
            ReloadMeasureListCommand = new MCommand(
                _ => Avizo2DConnectionServiceHelpers.ReloadMeasureListAsync(avizo2DConnectionService),
                CanReloadMeasureList,
                nameof(ReloadMeasureListCommand));

            measureListComboBoxTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultList;
            reloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultReload;

            // All three path rules pass for an empty path, so an unset recipe is not reported as
            // an error.
            Rules.Add(
                nameof(RecipeFilePath),
                () => "The specified file does not exist.",
                () => string.IsNullOrEmpty(RecipeFilePath) || fileWrapper.Exists(RecipeFilePath));

            // The extension match ignores case, so .HXISP is accepted too.
            Rules.Add(
                nameof(RecipeFilePath),
                () => "The specified path must be a HXISP file.",
                () => string.IsNullOrEmpty(RecipeFilePath) || pathWrapper.GetExtension(RecipeFilePath).Equals(".hxisp", StringComparison.OrdinalIgnoreCase));

            // This rule is skipped when no shared path is configured. Otherwise it is a
            // case-sensitive substring test: the shared path may appear anywhere in the recipe
            // path, not only at its start.
            Rules.Add(
                nameof(RecipeFilePath),
                () => "The specified path must be defined from shared folder. See Amira-Avizo2D settings.",
                () => string.IsNullOrEmpty(RecipeFilePath) || string.IsNullOrEmpty(this.avizo2DConnectionService.Connection.ConnectionSettings.MapsHostSharedPath) ||
                          RecipeFilePath.Contains(this.avizo2DConnectionService.Connection.ConnectionSettings.MapsHostSharedPath));

            Rules.Add(
                nameof(this.CanConnectToAvizo),
                () => Avizo2DConstants.ConnectivityFailedMessage,
                () => CanConnectToAvizo);

            // Once the layer has acquired tiles, an invalid configuration is no longer reported.
            Rules.Add(
                nameof(IsConfigurationValid),
                () => "The Amira-Avizo2D configuration is not valid. Please verify your settings.",
                () => IsConfigurationValid || (currentTileLayer != null && currentTileLayer.HasAcquiredTiles));

            // The rule passes while the configuration is invalid, so only the configuration error
            // shows then. The message is built on request and reads MaxResolution at that moment.
            Rules.Add(
                nameof(ResolutionOk),
                () => this.avizo2DConnectionService.Connection.InstanceSettings != null
                    ? string.Format(
                        "Tile set with resolution over {0} pixels cannot be processed by {1}.",
                        avizo2DConnectionService.Connection.InstanceSettings.MaxResolution,
                        Avizo2DConstants.ProductName)
                    : "Cannot verify Amira-Avizo2D supported resolution for the selected tile set.",
                () => ResolutionOk || !this.IsConfigurationValid);

            // Update current layer last to ensure all notifications
            // (for example, IsTileLayerEditable notification) are propagated.
            CurrentTileLayer = selectionService.CurrentLayer as ITileLayer;

            // Raised explicitly to start the cascade in the self handler, which refreshes
            // CanConnectToAvizo, IsEnabled and the command states.
            OnPropertyChanged(nameof(CanEditParameters));
            OnPropertyChanged(nameof(IsTileLayerJobRunning));
        }

        /// <summary>
        /// Handles Avizo2D instance setting change.
        /// </summary>
        private void Avizo2DInstanceSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(avizo2DConnectionService.Connection.InstanceSettings.MeasuresList))
            {
                OnPropertyChanged(nameof(MeasureList));
                OnPropertyChanged(nameof(IsConfigurationValid));
            }
        }

        /// <summary>
        /// Called when this instance is being disposed.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Clearing the layer through the property detaches its PropertyChanged handler.
                CurrentTileLayer = null;
                // The service is resolved again from the locator, so it must be the instance
                // subscribed to at construction for the removal to take effect.
                FactoryLocator.Current.GetService<IRecipeProcessingService>().JobStateChanged -= RecipeProcessingService_JobStateChange;
                PropertyChanged -= TileSetRecipeProcessControlViewModel_PropertyChanged;
                jobDirector.JobStarted -= JobDirector_CurrentJobChanged;
                layerLockService.LockChanged -= LayerLockService_LockChanged;
                currentTileLayer = selectionService.CurrentLayer as ITileLayer;
                MapsServices.GetService<ILayersManagerService>().TileLayerReset -=
                    LayersManagerService_TileLayerReset;
                selectionService.CurrentLayerChanged -= SelectionService_CurrentLayerChanged;
                if (microscopeManager != null)
                {
                    microscopeManager.ConnectionStateChanged -=
                        MicroscopeManager_ConnectionStateChanged;
                }

                avizo2DConnectionService.CurrentStateChanged -= Connection_CurrentStateChanged;
                avizo2DConnectionService.Connection.InstanceSettingsChanged -= Connection_SettingsChanged;
                avizo2DConnectionService.Connection.InstanceSettings.PropertyChanged -= Avizo2DInstanceSettings_PropertyChanged;
                Avizo2DConnectionServiceHelpers.IsLoadingMeasuresChanged -= Avizo2DConnectionServiceHelpers_IsLoadingMeasuresChanged;
            }

            base.OnDispose(disposing);
        }

        /// <summary>
        /// Launch a dialog window for the selection of the recipe process file.
        /// </summary>
        private void BrowseForRecipeProcessFile()
        {
            string rootPath;
            // The start folder is chosen in this order: the configured recipe directory, then the
            // Maps shared path, then the system My Computer folder.
            if (!string.IsNullOrWhiteSpace(avizo2DConfiguration.DefaultRecipeDirectory))
            {
                rootPath = avizo2DConfiguration.DefaultRecipeDirectory;
            }
            else if (!string.IsNullOrWhiteSpace(avizo2DConnectionService.Connection.ConnectionSettings.MapsHostSharedPath))
            {
                rootPath = avizo2DConnectionService.Connection.ConnectionSettings.MapsHostSharedPath;
            }
            else
            {
                rootPath = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
            }

            FilePromptResults filePromptResults =
                dialogService.PromptForOpenFile(
                    "Select recipe file path folder",
                    rootPath,
                    currentTileLayerParameters.RecipeFilePath,
                    "HXISP files (*.hxisp)|*.hxisp",
                    "hxisp");
            // Cancelling leaves the path unchanged. Assigning through the property runs its change
            // check and notification.
            if (filePromptResults.Result == Result.OK)
            {
                RecipeFilePath = filePromptResults.SelectedFilename;
            }
        }

        /// <summary>
        /// Determines whether the measure list can be reloaded.
        /// </summary>
        /// <returns><see langword="true" /> if it is possible to reload measure list; otherwise <see langword="false" />.</returns>
        private bool CanReloadMeasureList()
        {
            // This is checked first: while Avizo is connected, reload is never offered, whatever
            // the other states are.
            if (avizo2DConnectionService.Connection.State == ConnectionState.Connected)
            {
                ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.NotAvailable;
            }
            else if (IsEnabled)
            {
                // Running recipe processing takes precedence over an ongoing measure load.
                if (IsRecipeProcessingRunning)
                {
                    ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.CannotReload;
                }
                else if (IsLoadingMeasures)
                {
                    MeasureListComboBoxTooltip = ReloadMeasureListButtonTooltip =
                        Avizo2DConstants.MeasureGroupTooltip.RetrieveInProgress;
                }
                else
                {
                    // Only this branch enables the command, and it also restores the default
                    // tooltips.
                    MeasureListComboBoxTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultList;
                    ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultReload;
                    return true;
                }
            }
            else
            {
                // The combo box tooltip is left as it was, both in this branch and in the
                // connected branch.
                ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultReload;
            }

            return false;
        }

        /// <summary>
        /// Verifies that the selected measured is in the list of measurements.
        /// </summary>
        /// <param name="selectedMeasure">The selected measure.</param>
        private void RefreshSelectedMeasure(string selectedMeasure)
        {
            // When parameters cannot be edited, the stored measure is kept even if the current
            // list lacks it, so a saved choice survives.
            if (!CanEditParameters)
            {
                SelectedMeasure = selectedMeasure;
            }
            else if (selectedMeasure == null || MeasureList.All(m => m == null || !m.Equals(selectedMeasure, StringComparison.InvariantCultureIgnoreCase)))
            {
                // A null or unlisted measure falls back to the None group entry. The match is
                // case-insensitive and skips null entries, and a matched measure keeps its own
                // casing, not the list's. If the list has no None entry, the result is null.
                SelectedMeasure = MeasureList.FirstOrDefault(m => m.Equals(Avizo2DConstants.NoneMeasureGroup));
            }
            else
            {
                SelectedMeasure = selectedMeasure;
            }
        }

        /// <summary>
        /// Verify if the current resolution is lower than the amount set as a maximum in the Amira-Avizo2D configurations.
        /// </summary>
        /// <returns>
        /// <see langword="true" /> if it is ok; otherwise <see langword="false" />.
        /// </returns>
        private bool VerifyResolution()
        {
            // Without a current layer both dimensions stay 0, giving a size of 0.
            int imageWidth = 0;
            int imageHeight = 0;

            currentTileLayer?.GetScanResolution(out imageWidth, out imageHeight);
            // Cast before multiplying so large scans do not overflow int: 50000 × 50000 = 2.5e9,
            // above int.MaxValue of 2147483647. Example: a 4096 × 4096 scan gives 16,777,216
            // pixels, which is compared with MaxResolution.
            double imageSize = (double)imageWidth * imageHeight;

            // With no instance settings the lifted comparison against null is false, so the
            // resolution check fails.
            return imageSize <= avizo2DConnectionService.Connection.InstanceSettings?.MaxResolution;
        }

        /// <summary>
        /// Connection settings changed.
        /// </summary>
        private void Connection_SettingsChanged(object sender, Settings.Interfaces.IAvizo2DInstanceSettings e)
        {
            // The settings were replaced, so both the measure list and the resolution limit may
            // differ.
            OnPropertyChanged(nameof(MeasureList));
            OnPropertyChanged(nameof(ResolutionOk));
        }

        /// <summary>
        /// The is loading measures changed.
        /// </summary>
        private void Avizo2DConnectionServiceHelpers_IsLoadingMeasuresChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsLoadingMeasures));
        }

        /// <summary>
        /// Handles the CurrentStateChanged event of the amiraService object.
        /// </summary>
        private void Connection_CurrentStateChanged(object sender, ServiceState e)
        {
            // Only a return to Idle refreshes these. Other states leave the bindings untouched.
            if (e == ServiceState.Idle)
            {
                OnPropertyChanged(nameof(CanConnectToAvizo));
                OnPropertyChanged(nameof(CanEditParameters));
            }
        }

        /// <summary>
        /// Currents tile layer parameter has changed.
        /// </summary>
        private void CurrentTileLayer_ParameterChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A change in tile pixel size alters the scan resolution, and full acquisition
                // lets ResolutionOk pass regardless.
                case nameof(ITileLayer.TilePixelHeight):
                case nameof(ITileLayer.TilePixelWidth):
                case nameof(ITileLayer.AllTilesAreAcquired):
                    OnPropertyChanged(nameof(ResolutionOk));
                    break;
                case nameof(ITileLayer.HasAcquiredTiles):
                    OnPropertyChanged(nameof(CanEditParameters));
                    break;
            }
        }

        /// <summary>
        /// Handles acquisition job director current job change.
        /// </summary>
        private void JobDirector_CurrentJobChanged(object sender, JobEventArgs e)
        {
            OnPropertyChanged(nameof(IsTileLayerJobRunning));
        }

        /// <summary>
        /// Handles layer lock service lock change.
        /// </summary>
        private void LayerLockService_LockChanged(object sender, LockChangedEventArgs e)
        {
            // Lock changes on other layers are ignored.
            if (currentTileLayer != null && e.Key == currentTileLayer.Guid)
            {
                OnPropertyChanged(nameof(CanEditParameters));
            }
        }

        /// <summary>
        /// Delete recipe tile layer's parameters when a tile layer is deleted.
        /// </summary>
        private void LayersManagerService_TileLayerReset(object sender, TileLayerEventArgs e)
        {
            // Resets of other layers are ignored. Only the current layer's link to its result
            // layer is cleared.
            if (currentTileLayer == null || e.Layer.Guid != currentTileLayer.Guid)
            {
                return;
            }

            currentTileLayerParameters.ResultLayerGuid = Guid.Empty;
        }

        /// <summary>
        /// Microscope manager connection state has changed.
        /// </summary>
        private void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsEnabled));
        }

        /// <summary>
        /// Recipe processing service job state changed.
        /// </summary>
        private void RecipeProcessingService_JobStateChange(object sender, EventArgs e)
        {
            // The service is queried again rather than relying on the event arguments. The private
            // setter notifies only on a real change.
            IsRecipeProcessingRunning =
                FactoryLocator.Current.GetService<IRecipeProcessingService>().VerifyRecipeProcessingJobsRunning();
        }

        /// <summary>
        /// Current layer of the selection service has changed.
        /// </summary>
        private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            // Non-tile selections and tile layers of other plugins keep the previous layer, so the
            // panel is not cleared by such a selection. The constructor sets the layer without
            // this plugin check.
            if (selectionService.CurrentLayer is ITileLayer newCurrentTileLayer
                && MicroscopeDependencies.PluginIds.Contains(newCurrentTileLayer.PluginGuid))
            {
                CurrentTileLayer = newCurrentTileLayer;
            }
        }

        /// <summary>
        /// Verify if the view model is valid.
        /// </summary>
        private void TileSetRecipeProcessControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Dependency cascade: ResolutionOk leads to CanEditParameters, which leads to
            // CanConnectToAvizo and IsEnabled, which lead to the command states. Notifications run
            // synchronously, so no case may raise a name that leads back to itself, or the handler
            // recurses without end.
            switch (e.PropertyName)
            {
                case (nameof(this.ResolutionOk)):
                    OnPropertyChanged(nameof(this.CanEditParameters));
                    break;
                case (nameof(CanEditParameters)):
                    OnPropertyChanged(nameof(CanConnectToAvizo));
                    OnPropertyChanged(nameof(IsEnabled));
                    break;
                case (nameof(MeasureList)):
                    RefreshSelectedMeasure(SelectedMeasure);
                    break;
                case (nameof(IsEnabled)):
                    // Command availability is not a property, so the commands must be re-queried
                    // explicitly.
                    ReloadMeasureListCommand.RaiseCanExecuteChanged();
                    BrowseForRecipeProcessFileCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(CanBrowseForRecipeProcessFile));
                    OnPropertyChanged(nameof(CanSelectMeasure));
                    break;
                case (nameof(IsLoadingMeasures)):
                case (nameof(IsRecipeProcessingRunning)):
                    ReloadMeasureListCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(CanSelectMeasure));
                    break;
                case (nameof(IsTileLayerJobRunning)):
                    BrowseForRecipeProcessFileCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(CanBrowseForRecipeProcessFile));
                    OnPropertyChanged(nameof(CanSelectMeasure));
                    break;
            }
        }

        /// <summary>
        /// Gets or sets the current tile layer.
        /// </summary>
        /// <value>The current tile layer.</value>
        [SuppressMessage("ReSharper", "PossiblyImpureMethodCallOnReadonlyVariable", Justification = "Code analyzer is mistaken.")]
        public ITileLayer CurrentTileLayer
        {
            get
            {
                return this.currentTileLayer;
            }

            private set
            {
                // Detach from the old layer before replacing it. There is no equality check, so
                // setting the same layer again detaches and reattaches, leaving one handler.
                if (currentTileLayer != null)
                {
                    currentTileLayer.PropertyChanged -= CurrentTileLayer_ParameterChanged;
                }

                currentTileLayer = value;

                if (currentTileLayer != null)
                {
                    currentTileLayer.PropertyChanged += CurrentTileLayer_ParameterChanged;
                }

                // Parameters are looked up in the cache for each layer, including a null layer.
                currentTileLayerParameters =
                    this.avizo2DParametersCache.GetOrCreateParameters(currentTileLayer);

                // This runs against the new parameters before notifying. SelectedMeasure is raised
                // again below because its setter stays silent when the value is equal, even though
                // the parameters object behind it has changed.
                RefreshSelectedMeasure(SelectedMeasure);
                OnPropertyChanged(nameof(IsConfigurationValid));
                OnPropertyChanged(nameof(SelectedMeasure));
                OnPropertyChanged(nameof(RecipeFilePath));
                OnPropertyChanged(nameof(ResolutionOk));
                OnPropertyChanged(nameof(IsTileLayerJobRunning));
            }
        }
    }
}
