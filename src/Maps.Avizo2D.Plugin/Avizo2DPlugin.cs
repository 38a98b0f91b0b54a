using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;
using Maps.Avizo.Common;
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Configuration;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Configuration.Utils;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Microscope;
using Maps.Avizo2D.Plugin.Protocol;
using Maps.Avizo2D.Plugin.RecipeProcessing;
using Maps.Avizo2D.Plugin.RecipeProcessing.JobEngines;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Avizo2D.Plugin.RecipeProcessing.Measures;
using Maps.Avizo2D.Plugin.Service;
using Maps.Avizo2D.Plugin.Service.Helpers;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using Maps.Avizo2D.Plugin.ViewModels;
using Maps.Avizo2D.Plugin.Views;
using Maps.Common.PerseusBase;
using Maps.Common.TcpConnection;
using Maps.Common.TcpConnection.Factories;
using Maps.Common.TcpConnection.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.ViewLookupService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels;

namespace Maps.Avizo2D.Plugin
{
    /// <summary>
    /// Exported to MEF as IPluginFactory, which also covers derived types, and under its own type
    /// so it can be imported directly.
    /// </summary>
    [InheritedExport(typeof(IPluginFactory))]
    [Export(typeof(Avizo2DPlugin))]
    public class Avizo2DPlugin : IPluginFactory, IDisposable
    {
        /// <summary>
        /// Holds the recipe processing job managers served by GetService and GetServices. It is
        /// only filled when Initialize finds the plugin active.
        /// </summary>
        private readonly List<object> pluginList = new List<object>();

        private IConfigurationProvider configurationProvider;
        private Avizo2DConnectionSettings a2DConnections;
        private RecipeProcessingService avizo2DRecipeProcessingService;
        private IAvizo2DConnectionService avizo2DConnectionService;
        private bool disposedValue;

        /// <summary>
        /// Returns the display name of the plugin
        /// </summary>
        public string DisplayName => "Avizo2D";

        /// <summary>
        /// Returns the version of the plugin
        /// </summary>
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Returns true if the plugin is going to be active
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Gets the default applicationState of the plugin. This wil override the defaultApplicationState specified in the ini file.
        /// If null, the applicationState in the ini file will be used.
        /// <remarks>This will be the first thing called in the constructor. This limits the plugin to not have any dependencies, but the dependencies need to have this as one.</remarks>
        /// </summary>
        public IApplicationState DefaultState => null;

        /// <summary>
        /// Gets the plugin identifier
        /// </summary>
        public Guid PluginGuid => PluginGuidHolder.Guid;

        /// <summary>
        /// Gets a read-only representation of the dependencies this plugin has. This indicate that these need to be available in both the Maps-process and the client-process
        /// <remarks>This will be the second thing called in the constructor. This happens in the when the external process is launched.</remarks>
        /// </summary>
        public IList<Guid> PluginDependencies => new List<Guid>();

        /// <summary>
        /// Gets a read-only representation of the plugins that this plugin depends upon but doesn't strictly depend upon in order to start.
        /// </summary>
        public IList<Guid> InitializationDependencies
        {
            get
            {
                // Windows 10 and later use the full dependency list. Earlier versions get the Win7
                // list.
                if (Environment.OSVersion.Version.Major >= 10)
                {
                    return MicroscopeDependencies.PluginIds;
                }

                return MicroscopeDependencies.Win7PluginIds;
            }
        }

        /// <summary>
        /// Initializes the plugin.
        /// </summary>
        /// <param name="serviceFactory">The factory for obtaining services.</param>
        public void Initialize(IServiceLocator serviceFactory)
        {
            // Uses a fresh configuration and always builds the UI.
            Initialize(serviceFactory, new Avizo2DConfiguration());
        }

        /// <summary>
        /// Initializes the plugin.
        /// </summary>
        /// <param name="serviceFactory">The factory for obtaining services.</param>
        /// <param name="avizo2DConfiguration">The plugin configuration.</param>
        /// <param name="initializeUI">Initializes the UI features if true.</param>
        public void Initialize(IServiceLocator serviceFactory, IAvizo2DConfiguration avizo2DConfiguration, bool initializeUI = true)
        {
            // When inactive (disabled, or running as an offline viewer), nothing below runs. All
            // service fields stay null and pluginList stays empty, so Close, Dispose and the
            // lookups must cope with that.
            Active = avizo2DConfiguration.IsEnabled &&
                     !serviceFactory.GetService<IApplicationService>().IsOfflineViewer;

            if (!Active)
            {
                return;
            }

            // Registered first so anything resolved through FactoryLocator during the rest of the
            // setup can find the configuration.
            FactoryLocator.Current.RegisterService<IAvizo2DConfiguration>(() => avizo2DConfiguration);

            configurationProvider = serviceFactory.GetService<IConfigurationProvider>();
            configurationProvider.Register(PluginGuidHolder.Guid, Avizo2DConstants.ProductName);

            // not using default configurations because we have multiple settings with the same type
            a2DConnections = configurationProvider.GetSettings<Avizo2DConnectionSettings>(PluginGuidHolder.Guid);
            // Settings are looked up in order: stored settings, then a read through the surrogate,
            // then defaults. Defaults are stored at once so the next start finds them.
            if (a2DConnections == null)
            {
                a2DConnections = configurationProvider.GetSettings<Avizo2DConnectionSettings>(PluginGuidHolder.Guid,
                                                                                              surrogate: new Avizo2DConnectionSettingsSurrogate(avizo2DConfiguration));
                if (a2DConnections == null)
                {
                    a2DConnections = new Avizo2DConnectionSettings(avizo2DConfiguration.DefaultAvizo2DPort, avizo2DConfiguration.DefaultMapsPort);
                    configurationProvider.StoreSettings(PluginGuidHolder.Guid, a2DConnections);
                }
            }

            var avizo2DConnection = new Avizo2DConnection(a2DConnections, new Avizo2DInstanceSettings());
            var communicationProtocol = new Avizo2DExchangeProtocol();
            // The connection service must exist before the recipe processing service, engines and
            // managers, which all receive it.
            avizo2DConnectionService = new Avizo2DConnectionService(avizo2DConnection, communicationProtocol);

            var layersManagerService = serviceFactory.GetService<ILayersManagerService>();

            var recipeProcessingCache = new TileLayerDataCache<Avizo2DLayerParameters>(PluginGuid, serviceFactory);
            // The layers creator is built per call from the argument passed in. The layers manager
            // service is resolved once and shared.
            avizo2DRecipeProcessingService = new RecipeProcessingService(recipeProcessingCache,
                new TileRecipeProcessingJobWorker(avizo2DConnectionService),
                l =>
                    new BaseAvizoLayersCreator(layersManagerService,
                        new MeasureAnnotationManager(), l),
                avizo2DConnectionService);

            // Must follow the assignments above. The registered lambdas return whatever the fields
            // hold when they are resolved.
            RegisterFactories();

            Avizo2DConnectionServiceHelpers.UpdateConnectionSettingsValidity();
            // Every property change on the connection settings is persisted at once.
            a2DConnections.PropertyChanged += Avizo2DSettings_PropertyChanged;

            var addJobEngineService = serviceFactory.GetService<IAddJobEngineService>();
            addJobEngineService.AddJobEngine(new ImageRecipeProcessingJobEngine(avizo2DConnectionService, avizo2DRecipeProcessingService) { CanStart = true });
            addJobEngineService.AddJobEngine(new TilesetRecipeProcessingJobEngine(avizo2DConnectionService, avizo2DRecipeProcessingService) { CanStart = true });

            // Kept in pluginList so the host can reach the managers through GetService and
            // GetServices.
            pluginList.Add(new RecipeProcessingJobManager<ImageRecipeProcessingJob>(PluginGuid, configurationProvider, avizo2DConnectionService));
            pluginList.Add(new RecipeProcessingJobManager<TilesetRecipeProcessingJob>(PluginGuid, configurationProvider, avizo2DConnectionService));

            // Passing false sets up the services and jobs without creating any WPF views or menus.
            if (initializeUI)
            {
                InitializeUI(serviceFactory, avizo2DConfiguration, recipeProcessingCache);
            }
        }

        /// <summary>
        /// Registers the views and adds the context menu, edit control and settings tab to the host
        /// UI.
        /// </summary>
        private void InitializeUI(IServiceLocator serviceFactory, IAvizo2DConfiguration avizo2DConfiguration, TileLayerDataCache<Avizo2DLayerParameters> recipeProcessingCache)
        {
                var viewLookupService = serviceFactory.GetService<IViewLookupService>();
                viewLookupService.RegisterView<Avizo2DRecipeProcessingOptionsViewModel>
                    (() => new Avizo2DRecipeProcessingOptionsView());
                viewLookupService.RegisterView<SupportedFeaturesViewModel>(() => new SupportedFeaturesView());

                var selectionService = serviceFactory.GetService<ISelectionService>();
                var dialogService = serviceFactory.GetService<IDialogService>();
                var dispatcherService = serviceFactory.GetService<IDispatcherService>();
                var uiPopulationService = serviceFactory.GetService<IUIPopulationService>();
                var menuPopulationService = serviceFactory.GetService<IMenuPopulationService>();

                var a2dLayerContextMenuViewModel = new Avizo2DLayerContextMenuViewModel(avizo2DRecipeProcessingService, selectionService, dialogService,
                                                                                        dispatcherService, avizo2DConnectionService, avizo2DConfiguration);
                // Both menus share one view model instance, but each request builds a new menu
                // control.
                menuPopulationService.RegisterMenuAddon("imagePyramidLayerContextMenu", PluginGuidHolder.Guid, e => new Avizo2DLayerContextMenu {DataContext = a2dLayerContextMenuViewModel});
                menuPopulationService.RegisterMenuAddon("layerTreeTileLayerContextMenu", PluginGuidHolder.Guid, e => new Avizo2DLayerContextMenu {DataContext = a2dLayerContextMenuViewModel});

                var settingsViewModel = new Avizo2DSettingsViewModel(avizo2DConnectionService, avizo2DRecipeProcessingService);
                var avizo2DSettingsView = new Avizo2DSettingsView { DataContext = settingsViewModel };

                uiPopulationService.AddControl(new EditControls.TileSetRecipeProcessEditControl(new TileSetRecipeProcessControlView
                {
                    DataContext = new TileSetRecipeProcessControlViewModel(avizo2DConfiguration, recipeProcessingCache, avizo2DConnectionService)
                }, PluginGuid, avizo2DConnectionService));

                uiPopulationService.AddControl(new SettingsTabControlPlugin(avizo2DSettingsView, PluginGuid, "SettingsTab.AmiraAvizo2D", settingsViewModel));
        }

        /// <summary>
        /// Closes the plugin
        /// </summary>
        public void Close()
        {
            // Null-conditional because Initialize may have returned early, leaving the service
            // unset.
            avizo2DConnectionService?.Close();
        }

        /// <summary>
        ///   Gets the instance of an object which supports a specific type.
        /// </summary>
        /// <typeparam name="T">
        ///   Any class type.
        /// </typeparam>
        /// <returns>
        ///   The object for the specified Guid, or an empty object of default(T)
        /// </returns>
        public T GetService<T>()
            where T : class
        {
            // Returns the first match in insertion order, or null when none matches or the plugin
            // is inactive.
            foreach (var plugin in pluginList)
            {
                if (plugin is T tPlugin)
                {
                    return tPlugin;
                }
            }

            return default(T);
        }

        /// <summary>
        ///   Gets the instance of a collection of objects which support a specific type.
        /// </summary>
        /// <typeparam name="T">
        ///   Any class type.
        /// </typeparam>
        /// <returns>
        ///   The collection of objects supporting T, or an empty collection
        /// </returns>
        public IEnumerable<T> GetServices<T>()
            where T : class
        {
            // Collects every match in insertion order. The list is empty when the plugin is
            // inactive.
            var plugins = new List<T>();
            foreach (var plugin in pluginList)
            {
                if (plugin is T tPlugin)
                {
                    plugins.Add(tPlugin);
                }
            }

            return plugins;
        }

        /// <summary>
        /// Gets the workflows this plugin has enforced.
        /// </summary>
        /// <returns>The workflows. The list should not be changed</returns>
        public IList<IWorkflow> GetWorkflows()
        {
            // A new empty list on every call, so this plugin enforces no workflows.
            return new List<IWorkflow>();
        }

        /// <summary>
        /// Initializes the workflows
        /// </summary>
        /// <param name="creator">The creator.</param>
        public void InitializeWorkflows(IWorkflowCreator creator)
        {
        }

        /// <summary>
        /// TcpConnectionFactory is created anew on each resolution. The other two return the
        /// current field values.
        /// </summary>
        private void RegisterFactories()
        {
            FactoryLocator.Current.RegisterService<ITcpConnectionFactory>(() => new TcpConnectionFactory());
            FactoryLocator.Current.RegisterService<IRecipeProcessingService>(() => avizo2DRecipeProcessingService);
            FactoryLocator.Current.RegisterService<IAvizo2DConnectionService>(() => avizo2DConnectionService);
        }

        /// <summary>
        /// Stores the whole settings object, whichever property changed.
        /// </summary>
        private void Avizo2DSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            configurationProvider.StoreSettings(PluginGuidHolder.Guid, a2DConnections);
        }

        /// <summary>
        /// Runs once, guarded by disposedValue. Only the recipe processing service is disposed
        /// here. The connection service is shut down in Close.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    avizo2DRecipeProcessingService?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Disposal is done here, so no finalizer run is needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
