using System;
using System.Threading;
using System.Threading.Tasks;
using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.JobEngines
{
    /// <summary>
    /// Serves recipe processing jobs by delegating work to recipe processing service and maintains job related states.
    /// </summary>
    public abstract class BaseRecipeProcessingJobEngine<T> : IJobEngine, IDisposable where T : class, ILayerRecipeProcessingJob, IJob
    {
        protected readonly IAvizo2DConnectionService avizo2DConnectionService;
        protected readonly IRecipeProcessingService recipeProcessingService;

        protected CancellationTokenSource cancelTokenSource;
        protected int progressStep;
        protected double progressRange;
        private bool canStart;
        private string currentActivityDescription = string.Empty;
        private bool disposedValue;

        /// <summary>
        /// Gets a value indicating whether this job engine uses microscope or not.
        /// </summary>
        public bool UsesMicroscope
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the job currently being served by this engine.
        /// </summary>
        internal T CurrentRecipeProcessingJob
        {
            // This returns null if CurrentJob is not a T. Start only stores jobs that pass
            // CanServeJob.
            get { return this.CurrentJob as T; }
        }

        /// <summary>
        /// Gets the currently served job.
        /// </summary>
        /// <remarks>Current job will be updated only when the Start method has been called.</remarks>
        public IJob CurrentJob { get; internal set; }

        /// <summary>
        /// Gets the GUID of the job engine.
        /// </summary>
        public abstract Guid EngineGuid { get; }

        /// <summary>
        /// Gets or sets a value indicating whether this job engine can start running a job now or not.
        /// </summary>
        public bool CanStart
        {
            get { return this.canStart; }
            set
            {
                // CanStartChanged is raised only on an actual change, so setting the same value
                // again is silent.
                if (this.canStart != value)
                {
                    this.canStart = value;
                    if (null != CanStartChanged)
                        CanStartChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this job engine supports stopping jobs.
        /// </summary>
        public bool SupportsStop
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the state of the job engine.
        /// </summary>
        public abstract JobState State { get; internal set; }

        /// <summary>
        /// Gets the current progress of the job in percentage [0-100].
        /// </summary>
        public abstract double Progress { get; protected set; }

        /// <summary>
        /// Gets the current activity description
        /// </summary>
        public string CurrentActivityDescription
        {
            get
            {
                return currentActivityDescription;
            }
            protected set
            {
                // CurrentActivityDescriptionChanged is raised only when the text actually differs.
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    if (CurrentActivityDescriptionChanged != null)
                        CurrentActivityDescriptionChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanStartChanged;

        public event EventHandler StateChanged;

        public event EventHandler ProgressChanged;

        public event EventHandler Stopped;

        public event EventHandler Completed;

        public event EventHandler CurrentActivityDescriptionChanged;

        public event EventHandler<WarningEventArgs> Warning;

        public event EventHandler<JobErrorEventArgs> Error;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseRecipeProcessingJobEngine{T}"/> class.
        /// </summary>
        /// <param name="avizo2DConnectionService">The service to communicate with consumer on other side of the connection.</param>
        /// <param name="recipeProcessingService">The service which provides methods to send recipe processing request to associated consumer for further processing.</param>
        protected BaseRecipeProcessingJobEngine(IAvizo2DConnectionService avizo2DConnectionService, IRecipeProcessingService recipeProcessingService)
        {
            this.avizo2DConnectionService = avizo2DConnectionService;
            this.recipeProcessingService = recipeProcessingService;
        }

        /// <summary>
        /// Determines whether this job engine can serve the specified job or not.
        /// </summary>
        /// <param name="job">The job to check whether is servable.</param>
        /// <returns>
        /// <c>True</c> if this job engine can serve the given job, <c>False</c> otherwise.
        /// </returns>
        public bool CanServeJob(IJob job)
        {
            // The check is a runtime type test, so a null job returns false.
            return job is T;
        }

        /// <summary>
        /// Checks any prerequisites for running the job. 
        /// </summary>
        /// <param name="job">The job to check for prerequisites.</param>
        /// <param name="tupleCallback">
        /// A tuple of message and a callback to run a wizard to make it possible for
        /// the user to comply with the prerequisites.
        /// </param>
        /// <returns>
        ///   <c>True</c> if successful, <c>false</c> if not (and a wizard should run).
        /// </returns>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback)
        {
            tupleCallback = null;
            // The only prerequisite is the job type. No wizard callback is ever offered.
            return this.CanServeJob(job);
        }

        /// <summary>
        /// Starts running the given job.
        /// </summary>
        /// <param name="job">The job to start running.</param>
        /// <exception cref="NotSupportedException">Wrong job type given</exception>
        public void Start(IJob job)
        {
            // Checking the type first means CurrentRecipeProcessingJob never returns null for a
            // started job.
            if (!CanServeJob(job))
                throw new NotSupportedException("Wrong job type given");

            this.CurrentJob = job;
            // Progress and the description are reset before the state changes, so listeners
            // reacting to Starting see the values for the new job.
            this.Progress = 0;
            this.CurrentActivityDescription = "Initializing recipe processing...";
            this.State = JobState.Starting;

            // The work runs on a thread-pool thread, so Start returns as soon as the state is
            // Starting. StartInternal is async void, so its own catch block is the only place its
            // exceptions are handled.
            ThreadPool.QueueUserWorkItem(o =>
                this.StartInternal());
        }

        protected abstract void UpdateJobState(JobState state);

        /// <summary>
        /// Performs recipe processing asynchronously send by recipe processing job 
        /// to the consumer on the other side of the connection.
        /// </summary>
        protected abstract Task<string> PerformRecipeProcessingAsync();

        /// <summary>
        /// Stops running the current job.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Job can only be stop when running or paused.</exception>
        public void Stop()
        {
            // Only Running can be stopped. A job still in Starting makes this throw.
            if (this.State != JobState.Running)
                throw new InvalidOperationException("Job can only be stop when running or paused.");

            this.State = JobState.Stopping;

            this.Progress = 0;

            this.OnStopped();
        }

        /// <summary>
        /// Starts the recipe processing job asynchonously.
        /// </summary>
        private async void StartInternal()
        {
            try
            {
                // A new token source is made for every run before the state becomes Running. Stop,
                // OnWarning and OnError read this field, so it must be set before any of them can
                // be reached.
                this.cancelTokenSource = new CancellationTokenSource();
                this.State = JobState.Running;

                // A null, empty or whitespace result means success. Any other text is reported as
                // a CommunicationException carrying that text.
                string errorMessage = await this.PerformRecipeProcessingAsync();
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    this.OnError(this.CurrentRecipeProcessingJob, new System.ServiceModel.CommunicationException(errorMessage));
                    return;
                }

                // Stop cancels this source and has already set the state to Stopped and raised
                // Stopped. Returning here keeps a stopped job from also raising Completed.
                if (this.cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }

                this.OnCompleted();
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception while running recipe processing for recipe " + this.CurrentRecipeProcessingJob.RecipeFilePath + ".", ex);
                this.OnError(this.CurrentRecipeProcessingJob, ex);
            }
        }

        /// <summary>
        /// Called when current recipe processing job completes successfully.
        /// </summary>
        private void OnCompleted()
        {
            if (this.cancelTokenSource != null)
                this.cancelTokenSource.Dispose();

            this.CurrentActivityDescription = "Job done.";
            // The engine returns to Stopped, so it is idle and ready for the next job. The job
            // itself is marked Done through UpdateJobState.
            this.State = JobState.Stopped;

            this.UpdateJobState(JobState.Done);
            
            if (null != this.Completed)
                this.Completed(this, EventArgs.Empty);
            
            Properties.Log.Info("Recipe processing finished.");
        }

        /// <summary>
        /// Called when an warning condition occurs while processing the job.
        /// </summary>
        /// <param name="warningMessage">The warning message.</param>
        protected void OnWarning(string warningMessage)
        {
            // Warnings are dropped after a stop request, the same way errors are.
            if (this.cancelTokenSource.IsCancellationRequested)
            {
                return;
            }

            if (this.Warning != null)
                this.Warning(this, new WarningEventArgs(warningMessage, false));

            Properties.Log.Warning(warningMessage);
        }

        /// <summary>
        /// Called when error condition occurs while processing the job.
        /// </summary>
        /// <param name="job">Provides job related details.</param>
        /// <param name="ex">Exception to indiciate the error context.</param>
        protected void OnError(T job, Exception ex)
        {
            // Once a stop has been requested, errors are dropped, so a stopped job is not also
            // reported as failed.
            if (this.cancelTokenSource.IsCancellationRequested)
            {
                return;
            }

            this.CurrentActivityDescription = this.ErrorMessage;

            if (this.Error != null)
                this.Error(this, new JobErrorEventArgs(new Exception(this.ErrorMessage, ex)));

            Properties.Log.Error(this.ErrorMessage, ex);

            // The state changes last, after Error has been raised and logged, so StateChanged
            // listeners see the error description already set.
            this.State = JobState.Stopped;
        }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        protected abstract string ErrorMessage { get; }

        /// <summary>
        /// Called when current recipe processing job stops.
        /// </summary>
        private void OnStopped()
        {
            this.CurrentActivityDescription = "Waiting recipe processing job to stop.";

            // Cancel only signals the token. It does not wait for PerformRecipeProcessingAsync to
            // finish, and the check after the await relies on this signal.
            if (this.cancelTokenSource != null)
                this.cancelTokenSource.Cancel();
            
            // The description is cleared to null right after the signal, so the waiting text shows
            // only briefly.
            this.CurrentActivityDescription = null;
            this.State = JobState.Stopped;

            Properties.Log.Info("Recipe processing has been stopped for recipe " + this.CurrentRecipeProcessingJob.RecipeFilePath + ".");

            if (null != this.Stopped)
                this.Stopped(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called when job's status changes.
        /// </summary>
        protected void OnStateChanged()
        {
            if (null != this.StateChanged)
                this.StateChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called when progress of the job changes.
        /// </summary>
        protected void OnProgressChanged()
        {
            if (null != this.ProgressChanged)
                this.ProgressChanged(this, EventArgs.Empty);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (cancelTokenSource != null)
                        this.cancelTokenSource.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The type has no finalizer of its own. This call stops finalization for any derived
            // type that adds one.
            GC.SuppressFinalize(this);
        }
    }
}
