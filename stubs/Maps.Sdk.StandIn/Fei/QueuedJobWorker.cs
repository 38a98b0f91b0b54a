// Stand-in for Fei.Applications.Common (queued job worker): a real worker that runs DoWork on its own thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace Fei.Applications.Common
{
    [DataContract(IsReference = true)]
    public abstract class JobBase
    {
        /// <summary>Gets whether the worker is running this job now.</summary>
        public bool Running { get; internal set; }

        /// <summary>Set once the worker has finished the job.</summary>
        public ManualResetEvent Finished { get; } = new ManualResetEvent(false);
    }

    public interface IQueuedJobWorker<T> where T : JobBase
    {
        event EventHandler StateChanged;
        void EnqueueJobs(IEnumerable<T> jobs);
        void DequeueJobs(IEnumerable<T> jobs);
        void EnumerateJobs(Action<T> action);
        bool IsBusy();
        void Stop();
    }

    public abstract class QueuedJobWorker<T> : IQueuedJobWorker<T>, IDisposable where T : JobBase
    {
        private readonly object sync = new object();
        private readonly LinkedList<T> queue = new LinkedList<T>();
        private T current;
        private Thread thread;
        private bool stopped;

        public event EventHandler StateChanged;

        protected abstract bool DoWork(T job);

        public void EnqueueJobs(IEnumerable<T> jobs)
        {
            lock (sync)
            {
                foreach (var job in jobs)
                {
                    queue.AddLast(job);
                }

                stopped = false;
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
                    thread.Start();
                }

                Monitor.PulseAll(sync);
            }

            OnStateChanged();
        }

        public void DequeueJobs(IEnumerable<T> jobs)
        {
            lock (sync)
            {
                foreach (var job in jobs.ToList())
                {
                    if (queue.Remove(job))
                    {
                        job.Finished.Set();
                    }
                }
            }

            OnStateChanged();
        }

        public void EnumerateJobs(Action<T> action)
        {
            List<T> jobs;
            lock (sync)
            {
                jobs = (current != null ? new[] { current } : new T[0]).Concat(queue).ToList();
            }

            jobs.ForEach(action);
        }

        public bool IsBusy()
        {
            lock (sync)
            {
                return current != null || queue.Count > 0;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                stopped = true;
                queue.Clear();
                Monitor.PulseAll(sync);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run()
        {
            while (true)
            {
                T job;
                lock (sync)
                {
                    while (queue.Count == 0 && !stopped)
                    {
                        Monitor.Wait(sync);
                    }

                    if (stopped)
                    {
                        thread = null;
                        return;
                    }

                    job = current = queue.First.Value;
                    queue.RemoveFirst();
                    job.Running = true;
                }

                try
                {
                    DoWork(job);
                }
                catch (Exception)
                {
                    // a worker survives the failure of one job
                }
                finally
                {
                    lock (sync)
                    {
                        job.Running = false;
                        current = null;
                    }

                    job.Finished.Set();
                    OnStateChanged();
                }
            }
        }

        private void OnStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
