// Part of the MAPS stand-in host: the service locator MAPS hands to a plug-in, holding one of each host service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;

namespace Maps.Sdk.StandIn.Host
{
    public class MapsHost : IServiceLocator
    {
        private readonly List<object> services = new List<object>();

        /// <param name="folder">A folder for the host's settings store and its current project.</param>
        public MapsHost(string folder)
        {
            Application = new ApplicationService { CurrentProject = new Project { FileSystemLocation = Path.Combine(folder, "Project") } };
            Directory.CreateDirectory(Application.CurrentProject.FileSystemLocation);
            Func<string> projectFolder = () => Application.CurrentProject.FileSystemLocation;
            Configuration = new ConfigurationProvider(Path.Combine(folder, "Settings"), projectFolder);
            Layers = new LayersManagerService(projectFolder);
            services.AddRange(new object[]
            {
                Application, Configuration, Layers, new TileLayerCreationService(Layers), ImageData, Selection, new DispatcherService(),
                AcquisitionJobs, ProcessingJobs, JobEngines, Histogram, LayerLocks, Logging, Events, UserInterface, Dialogs, DialogFactory
            });
            MapsServices.Current = this;
        }

        public ApplicationService Application { get; }
        public ConfigurationProvider Configuration { get; }
        public LayersManagerService Layers { get; }
        public ImageDataService ImageData { get; } = new ImageDataService();
        public SelectionService Selection { get; } = new SelectionService();
        public AcquisitionJobDirector AcquisitionJobs { get; } = new AcquisitionJobDirector();
        public ProcessingJobDirector ProcessingJobs { get; } = new ProcessingJobDirector();
        public JobEngineRegistry JobEngines { get; } = new JobEngineRegistry();
        public HistogramService Histogram { get; } = new HistogramService();
        public LayerLockService LayerLocks { get; } = new LayerLockService();
        public LoggingService Logging { get; } = new LoggingService();
        public EventAggregator Events { get; } = new EventAggregator();
        public UserInterface UserInterface { get; } = new UserInterface();
        public DialogService Dialogs { get; } = new DialogService();
        public DialogFactoryService DialogFactory { get; } = new DialogFactoryService();

        public T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();

        public IEnumerable<T> GetServices<T>() where T : class => services.OfType<T>().ToList();
    }
}
