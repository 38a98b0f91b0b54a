namespace Maps.Avizo2D.Plugin.Segmentation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Fei.Applications.Common;
    using Maps.Avizo.Common.Helpers;
    using Maps.Avizo.Common.Locator;
    using Maps.Avizo2D.Plugin.Configuration.Interfaces;
    using Maps.Avizo2D.Plugin.Properties;
    using Maps.Avizo2D.Plugin.Segmentation.Interfaces;
    using Maps.Common.PerseusBase;
    using Maps.Common.Services;
    using Maps.Plugins.Interfaces.Services;

    /// <summary>
    /// Job worker based on Fei.Applications.Common.QueuedJobWorker.
    /// </summary>
    /// <seealso cref="Fei.Applications.Common.QueuedJobWorker{SegmentationJob}" />
    /// <seealso cref="Maps.Avizo2D.Plugin.Segmentation.Interfaces.ISegmentationJobWorker" />
    public class SegmentationJobWorker : QueuedJobWorker<SegmentationJob>, ISegmentationJobWorker
    {
        /// <summary>
        /// Avizo2D template resource name.
        /// </summary>
        private const string resourceTemplateName = "Maps.Avizo2D.Plugin.Segmentation.Template.Template.a2d";

        /// <summary>
        /// Avizo2D settings.
        /// </summary>
        private readonly IAvizo2DSettings a2DSettings;

        /// <summary>
        /// Avizo2D segmentation template.
        /// </summary>
        private readonly string contentA2DTemplate;

        /// <summary>
        /// DispatcherService to manage concurrency.
        /// </summary>
        private readonly IDispatcherService dispatcherService;

        /// <summary>
        /// Occurs when error occurs during segmentation.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Occurs when warning occurs during segmentation.
        /// </summary>
        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// Initializes a new instance of the <see cref="SegmentationJobWorker"/> class.
        /// </summary>
        /// <param name="settings">Settings.</param>
        public SegmentationJobWorker(
            IAvizo2DSettings settings)
        {
            this.a2DSettings = settings;
            // The template is read once, at construction. If the embedded resource is absent,
            // GetManifestResourceStream returns null and the StreamReader constructor throws, so
            // the worker cannot be created.
            this.contentA2DTemplate = this.ReadTemplate();
            this.dispatcherService = MapsServices.GetService<IDispatcherService>();
        }

        /// <summary>
        /// Flushes all jobs in queue.
        /// </summary>
        public void DequeueAllJobs()
        {
            // Suspending keeps the worker from taking jobs while the queue is snapshotted and
            // emptied. The queue is resumed only after removal.
            this.Suspend();

            IList<SegmentationJob> listJobs = new List<SegmentationJob>();
            // The jobs are copied into a separate list first, so the queue is not modified while
            // it is being enumerated.
            this.EnumerateJobs(x => listJobs.Add(x));

            this.DequeueJobs(listJobs);

            this.Resume();
        }

        /// <summary>
        /// Work to be done in the queue procedure when the job is dequeued.
        /// </summary>
        /// <param name="job">The job workload to be executed.</param>
        /// <returns><c>true</c> if the job has been handled; otherwise <c>false</c>.</returns>
        protected override bool DoWork(SegmentationJob job)
        {
            bool jobDone = false;

            try
            {
                // A new protocol is created for each job from the current settings, so a settings
                // change takes effect on the next job.
                var a2dProtocol = FactoryLocator.Current.GetService<Protocol.Interfaces.IA2DExchangeProtocolFactory>().CreateExchangeProtocol(this.a2DSettings);

                // If Avizo2D cannot be reached, the error is reported but jobDone is still set
                // below, so the job counts as handled.
                if (a2dProtocol.CanConnectToAvizo())
                {
                    // Sending protocol to Avizo2D (requesting a tile to be processed)
                    a2dProtocol.ProcessTileSegmentation(listenPort => this.GenerateA2DFile(job, listenPort));

                    // This runs only after ProcessTileSegmentation returns, and it raises warnings
                    // only, never errors.
                    this.VerifyOutputDirectory(job);
                }
                else
                {
                    this.OnError(job, new System.ServiceModel.CommunicationException("Could not communicate with Avizo2D application"));
                }

                // This is false only when an exception was thrown. A failed connection and a
                // missing output both still return true.
                jobDone = true;
            }
            catch (Exception ex)
            {
                this.OnError(job, ex);
            }

            return jobDone;
        }

        /// <summary>
        /// Verifies if the segmentation worked fine.
        /// </summary>
        /// <param name="job">Segmentation job.</param>
        private void VerifyOutputDirectory(SegmentationJob job)
        {
            // The output directory is checked first, then its files. For the tile
            // "C:\t\tile_3_4.png", it looks for "tile_3_4*.tif" in the output directory.
            if (!Directory.Exists(job.OutputDirectory))
            {
                this.OnWarning(
                    "Output directory of segmentation does not exist." +
                    " Something went wrong during segmentation in Avizo2D application.");
                return;
            }
            else if (Directory.GetFiles(
                job.OutputDirectory, $"{Path.GetFileNameWithoutExtension(job.TileFilePath)}*.tif").Length == 0)
            {
                this.OnWarning(
                    "There is no recipe tile result." +
                    " Something went wrong during segmentation in Avizo2D application.");
            }
        }

        /// <summary>
        /// Generates A2D file.
        /// </summary>
        /// <param name="job">A segmentation job information.</param>
        /// <param name="listenPort">Listen port for the TCP segmentation.</param>
        /// <returns>Gets A2D file path.</returns>
        private string GenerateA2DFile(SegmentationJob job, int listenPort)
        {
            // Arguments fill template placeholders {0} to {5} in this order: tile, recipe, fixed
            // measure name, output directory, host, listen port. Any literal brace in the template
            // must be doubled, or string.Format throws FormatException.
            var a2dFileContent = string.Format(
                this.contentA2DTemplate,
                AvizoAppHelper.UpdatePathFormat(job.TileFilePath),
                AvizoAppHelper.UpdatePathFormat(job.RecipeFilePath),
                "Standard Shape Analysis",
                AvizoAppHelper.UpdatePathFormat(job.OutputDirectory),
                this.a2DSettings.MapsHost,
                listenPort);

            // The tile's full file name is kept and ".a2d" is appended, so "tile_3_4.png" becomes
            // "tile_3_4.png.a2d" inside the output directory.
            string a2dFilePath = Path.Combine(job.OutputDirectory, Path.GetFileName(job.TileFilePath) + ".a2d");
            // The directory must exist before the write. CreateDirectory does nothing if it is
            // already present.
            Directory.CreateDirectory(job.OutputDirectory);
            File.WriteAllText(a2dFilePath, a2dFileContent);

            return a2dFilePath;
        }

        /// <summary>
        /// Reads the template a2d file.
        /// </summary>
        /// <returns>The a2d file template content.</returns>
        private string ReadTemplate()
        {
            // The resource name must match the assembly's embedded resource name exactly,
            // including its namespace-and-folder prefix.
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceTemplateName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Called on error.
        /// </summary>
        /// <param name="job">The latest job that caused an error during the graph analysis.</param>
        /// <param name="ex">The exception.</param>
        private void OnError(SegmentationJob job, Exception ex)
        {
            // Raise it only in the UI thread
            this.dispatcherService.BeginInvoke(new Action(() =>
            {
                // The message is built inside the dispatched action, so it runs after DoWork has
                // already returned.
                string message = $"Could not perform segmentation tile for '{job.TileFilePath}'.";
                // The original exception is kept as InnerException of the wrapper passed to
                // handlers.
                this.Error?.Invoke(this, new JobErrorEventArgs(new Exception(message, ex)));
                Log.Error(message, ex);
            }));
        }

        /// <summary>
        /// Called on warning.
        /// </summary>
        /// <param name="warningMessage">Warning message.</param>
        private void OnWarning(string warningMessage)
        {
            // Raise it only in the UI thread
            this.dispatcherService.BeginInvoke(new Action(() =>
            {
                // BeginInvoke queues the raise, so warning handlers run asynchronously, possibly
                // after the next job has started.
                this.Warning?.Invoke(this, new WarningEventArgs(warningMessage));
                Log.Warning(warningMessage);
            }));
        }
    }
}
