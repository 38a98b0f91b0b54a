using Fei.Applications.Common;
using Maps.Common.PerseusBase;
using System;
using System.IO;

namespace Maps.Avizo2D.Plugin.Segmentation.Interfaces
{
    /// <summary>
    /// Problems are reported through the Warning and Error events. The worker shown raises them on
    /// the dispatcher rather than throwing them out of the queue.
    /// </summary>
    public interface ISegmentationJobWorker : IQueuedJobWorker<SegmentationJob>, IDisposable
    {
        event EventHandler<WarningEventArgs> Warning;
        event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Dequeues and cancels all jobs in the job queue.
        /// </summary>
        void DequeueAllJobs();
    }
}
