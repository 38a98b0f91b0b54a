// Part of the MAPS stand-in host: the services MAPS hands to a plug-in, small and working, recording what they were
// asked so that the example can print it and the tests can read it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services.Logging;
using Maps.Plugins.Data.VisibleLayers;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.ViewLookupService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels.Messaging;

namespace Maps.Sdk.StandIn.Host
{
    public class Project : IProject
    {
        public string FileSystemLocation { get; set; }
    }

    public class ApplicationService : IApplicationService
    {
        public bool IsOfflineViewer { get; set; }
        public IProject CurrentProject { get; set; }

        // the project stays open as long as the host runs
        public event EventHandler CurrentProjectChanging { add { } remove { } }
        public event EventHandler CurrentProjectChanged { add { } remove { } }
    }

    /// <summary>Stores each plug-in's settings in its own file, with the DataContractSerializer.</summary>
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly string folder;
        private readonly Func<string> projectFolder;

        public ConfigurationProvider(string folder, Func<string> projectFolder)
        {
            this.folder = folder;
            this.projectFolder = projectFolder;
            Directory.CreateDirectory(folder);
        }

        public IDictionary<Guid, string> Registered { get; } = new Dictionary<Guid, string>();

        public string GetSettingsFile(Guid pluginGuid) => Path.Combine(folder, pluginGuid.ToString("D") + ".xml");

        public void Register(Guid pluginGuid, string displayName) => Registered[pluginGuid] = displayName;

        public T GetSettings<T>(Guid pluginGuid, IDataContractSurrogate surrogate = null) where T : class
        {
            var file = GetSettingsFile(pluginGuid);
            if (!File.Exists(file))
            {
                return null;
            }

            try
            {
                using (var stream = File.OpenRead(file))
                {
                    return (T)new DataContractSerializer(typeof(T), null, int.MaxValue, false, false, surrogate).ReadObject(stream);
                }
            }
            catch (SerializationException)
            {
                return null;
            }
        }

        public void StoreSettings<T>(Guid pluginGuid, T settings) where T : class
        {
            using (var stream = File.Create(GetSettingsFile(pluginGuid)))
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, settings);
            }
        }

        public string GetPluginProjectFolder(Guid pluginGuid)
        {
            var path = Path.Combine(projectFolder(), pluginGuid.ToString("D"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class SelectionService : ISelectionService
    {
        private ILayer currentLayer;

        public event EventHandler CurrentLayerChanged;

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                currentLayer = value;
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Runs what is dispatched at once, on the caller's thread.</summary>
    public class DispatcherService : IDispatcherService
    {
        public void BeginInvoke(Action action) => action();
    }

    public class LayersManagerService : ILayersManagerService
    {
        private readonly List<(ILayer Layer, ILayer Parent)> layers = new List<(ILayer, ILayer)>();
        private readonly Func<string> projectFolder;

        public LayersManagerService(Func<string> projectFolder)
        {
            this.projectFolder = projectFolder;
        }

        // no tile layer is reset in this host
        public event EventHandler<TileLayerEventArgs> TileLayerReset { add { } remove { } }

        public T Add<T>(T layer, ILayer parent = null) where T : ILayer
        {
            lock (layers)
            {
                layers.Add((layer, parent));
            }

            return layer;
        }

        public ILayer FindLayer(Guid layerGuid) => Find(layerGuid).Layer;

        public ILayer FindParent(Guid layerGuid) => Find(layerGuid).Parent;

        public IEnumerable<ILayer> GetAllLayers() => Where(_ => true);

        /// <summary>The layers under a parent, in the order they were added.</summary>
        public IEnumerable<ILayer> GetChildren(ILayer parent) => Where(entry => entry.Parent == parent);

        public string GetTilesLocation(ITileLayer layer)
        {
            var path = Path.Combine(projectFolder(), "Tiles", layer.Guid.ToString("D"));
            Directory.CreateDirectory(path);
            return path;
        }

        public Guid? CreatePyramidImageFrom(string imagePath, IImageLayer sourceLayer, IProgressTracker tracker, CancellationToken token, ref string errorMessage)
        {
            if (!File.Exists(imagePath))
            {
                errorMessage = $"'{imagePath}' does not exist.";
                return null;
            }

            var layer = new ImageLayer(Path.GetFileNameWithoutExtension(imagePath), sourceLayer.WidthInPixels, sourceLayer.HeightInPixels,
                                       sourceLayer.Width.Meters / sourceLayer.WidthInPixels, "Result") { SourceFile = imagePath };
            tracker?.UpdateProgress(100);
            return Add(layer, FindParent(sourceLayer.Guid)).Guid;
        }

        public ILayer CreateLayerGroup(string displayName, ILayer parent) => Add(new LayerGroup(displayName), parent);

        public IAnnotationLayer CreateAnnotationLayer(string displayName, ILayer parent, Guid pluginGuid, IList<Fei.Types.Point> outline) =>
            Add(new AnnotationLayer(displayName, pluginGuid, outline), parent);

        private (ILayer Layer, ILayer Parent) Find(Guid layerGuid)
        {
            lock (layers)
            {
                return layers.FirstOrDefault(entry => entry.Layer.Guid == layerGuid);
            }
        }

        private IEnumerable<ILayer> Where(Func<(ILayer Layer, ILayer Parent), bool> predicate)
        {
            lock (layers)
            {
                return layers.Where(predicate).Select(entry => entry.Layer).ToList();
            }
        }
    }

    public class TileLayerCreationService : ITileLayerCreationService
    {
        private readonly LayersManagerService layers;

        public TileLayerCreationService(LayersManagerService layers)
        {
            this.layers = layers;
        }

        public ITileLayer CreateCopyOfTileLayer(TileCopyParameters parameters, ITileLayer source)
        {
            var copy = new TileLayer(parameters.DisplayName, parameters.PluginGuid, source.Rows, source.Columns, source.TilePixelWidth, source.TilePixelHeight,
                                     source.TileHfw.Meters / source.TilePixelWidth, source.ChannelDefinitions.Select(c => c.DisplayName).ToArray());
            return layers.Add(copy, parameters.Parent);
        }
    }

    public class ImagePyramid : IImagePyramid
    {
        private readonly byte[][] channels;
        private readonly int bitsPerPixel;

        public ImagePyramid(int width, int height, int bitsPerPixel, params byte[][] channels)
        {
            ImageSize = new System.Drawing.Size(width, height);
            this.bitsPerPixel = bitsPerPixel;
            this.channels = channels;
        }

        public System.Drawing.Size ImageSize { get; }

        public byte[] ReadChannel(int channelIndex, out int bits)
        {
            bits = bitsPerPixel;
            return channels[channelIndex];
        }
    }

    /// <summary>Tile images on disk, per layer, tile and channel; records the tiles MAPS is told about.</summary>
    public class ImageDataService : IImageDataService
    {
        private readonly ConcurrentDictionary<(Guid, int, int, int), string> tiles = new ConcurrentDictionary<(Guid, int, int, int), string>();
        private readonly ConcurrentDictionary<Guid, IImagePyramid> pyramids = new ConcurrentDictionary<Guid, IImagePyramid>();

        public event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionAcquired;

        /// <summary>What the plug-in told about tiles, in order: "started r,c", "acquired r,c,ch path", "finished r,c".</summary>
        public ConcurrentQueue<string> TileEvents { get; } = new ConcurrentQueue<string>();

        public void SetPyramid(Guid layerGuid, IImagePyramid pyramid) => pyramids[layerGuid] = pyramid;

        public void SetTileFile(Guid layerGuid, int row, int column, int channel, string path) => tiles[(layerGuid, row, column, channel)] = path;

        /// <summary>Tells that a tile image was acquired, as MAPS does during an acquisition.</summary>
        public void RaiseTileAcquired(Guid layerGuid, int row, int column, int channel, string path)
        {
            SetTileFile(layerGuid, row, column, channel, path);
            TileAcquisitionAcquired?.Invoke(this, new TileAcquisitionFinishedEventArgs
            {
                TileLayerGuid = layerGuid, Row = row, Column = column, Channel = channel, FullTileImagePath = path
            });
        }

        public IImagePyramid GetPyramidForLayer(Guid layerGuid) => pyramids.TryGetValue(layerGuid, out var pyramid) ? pyramid : null;

        public string GetTileFilePath(Guid layerGuid, int row, int column, int channel) =>
            tiles.TryGetValue((layerGuid, row, column, channel), out var path) ? path : null;

        public bool HasTileImage(Guid layerGuid, int row, int column, int plane, int channel, int timeFrame) =>
            tiles.ContainsKey((layerGuid, row, column, channel));

        public void TileStarted(Guid layerGuid, int row, int column) => TileEvents.Enqueue($"started {row},{column}");

        public void TileAcquired(string imagePath, Guid layerGuid, int row, int column, int plane, int channel, int timeFrame, object metadata, bool isPreview, object tag)
        {
            SetTileFile(layerGuid, row, column, channel, imagePath);
            TileEvents.Enqueue($"acquired {row},{column},{channel} {imagePath}");
        }

        public void TileFinished(Guid layerGuid, int row, int column) => TileEvents.Enqueue($"finished {row},{column}");
    }

    public class AcquisitionJobDirector : IAcquisitionJobDirector
    {
        public JobState State { get; set; }
        public IJob CurrentJob { get; set; }
        public event EventHandler<JobEventArgs> JobStarted;
        public event EventHandler<JobEventArgs> JobCompleted;
        // acquisitions here end by completing
        public event EventHandler<JobEventArgs> JobStopped { add { } remove { } }

        public void Start(IJob job)
        {
            CurrentJob = job;
            State = JobState.Running;
            JobStarted?.Invoke(this, new JobEventArgs(job));
        }

        public void Complete()
        {
            State = JobState.Stopped;
            JobCompleted?.Invoke(this, new JobEventArgs(CurrentJob));
        }
    }

    /// <summary>The queue of processing jobs; MAPS starts them with the job engines that serve them.</summary>
    public class ProcessingJobDirector : IProcessingJobDirector
    {
        public IJob CurrentJob { get; set; }
        public ConcurrentQueue<IJob> Queued { get; } = new ConcurrentQueue<IJob>();

        public void QueueJob(IJob job) => Queued.Enqueue(job);
    }

    public class JobEngineRegistry : IAddJobEngineService
    {
        public List<IJobEngine> Engines { get; } = new List<IJobEngine>();

        public void AddJobEngine(IJobEngine engine) => Engines.Add(engine);
    }

    public class HistogramService : IHistogramService
    {
        public ConcurrentDictionary<Guid, double> MaxPixelIntensities { get; } = new ConcurrentDictionary<Guid, double>();

        public void SetMaxPixelIntensity(Guid channelGuid, double maxIntensity) => MaxPixelIntensities[channelGuid] = maxIntensity;
    }

    public class LayerLockService : ILayerLockService
    {
        private readonly ConcurrentDictionary<Guid, LayerLock> locks = new ConcurrentDictionary<Guid, LayerLock>();

        public event EventHandler<LockChangedEventArgs> LockChanged;

        public ILayerLock this[Guid layerGuid] => locks.GetOrAdd(layerGuid, g => new LayerLock(this, g));

        private sealed class LayerLock : ILayerLock
        {
            private readonly LayerLockService service;
            private readonly Guid key;
            private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);

            public LayerLock(LayerLockService service, Guid key)
            {
                this.service = service;
                this.key = key;
            }

            public bool IsLocked => semaphore.CurrentCount == 0;

            public IDisposable WaitForLock(TimeSpan timeout)
            {
                if (!semaphore.Wait(timeout))
                {
                    throw new TimeoutException($"Layer {key} is locked.");
                }

                service.LockChanged?.Invoke(service, new LockChangedEventArgs(key));
                return new Release(this);
            }

            private sealed class Release : IDisposable
            {
                private LayerLock owner;

                public Release(LayerLock owner)
                {
                    this.owner = owner;
                }

                public void Dispose()
                {
                    var layerLock = Interlocked.Exchange(ref owner, null);
                    if (layerLock != null)
                    {
                        layerLock.semaphore.Release();
                        layerLock.service.LockChanged?.Invoke(layerLock.service, new LockChangedEventArgs(layerLock.key));
                    }
                }
            }
        }
    }

    public class LoggingService : ILoggingService
    {
        public ConcurrentQueue<string> Entries { get; } = new ConcurrentQueue<string>();

        public void LogInfo(string message, Originator originator) => Entries.Enqueue("INFO " + message);

        public void LogWarning(string message, Originator originator, Exception exception) => Entries.Enqueue("WARNING " + message);

        public void LogError(string message, Originator originator, Exception exception) =>
            Entries.Enqueue("ERROR " + message + (exception != null ? " " + exception.Message : string.Empty));
    }

    public class EventAggregator : IEventAggregator
    {
        public ConcurrentQueue<object> Published { get; } = new ConcurrentQueue<object>();

        public void BeginPublishOnUIThread(object message) => Published.Enqueue(message);
    }

    /// <summary>Records the views, controls and menus the plug-in adds to MAPS's user interface.</summary>
    public class UserInterface : IViewLookupService, IUIPopulationService, IMenuPopulationService
    {
        public Dictionary<Type, Func<object>> Views { get; } = new Dictionary<Type, Func<object>>();
        public List<object> Controls { get; } = new List<object>();
        public List<string> Menus { get; } = new List<string>();

        public void RegisterView<TViewModel>(Func<object> createView) => Views[typeof(TViewModel)] = createView;

        public void AddControl(object control) => Controls.Add(control);

        public void RegisterMenuAddon(string menuName, Guid pluginGuid, Func<object, object> createMenu) => Menus.Add(menuName);
    }
}
