// Stand-in for the Android main (UI) thread: one thread that runs every posted action in order,
// with a SynchronizationContext so that awaits in app code come back to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GeoInstallerX.Host
{
    public class MainLoop : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private Thread _thread;

        public bool IsMainThread => Thread.CurrentThread == _thread;

        public void Post(Action action) => _queue.Add(action);

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread) d(state);
            else Invoke(() => d(state)).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the loop on a new thread of its own.</summary>
        public void StartThread()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        /// <summary>Runs the loop on the calling thread until the process ends.</summary>
        public void RunHere()
        {
            _thread = Thread.CurrentThread;
            Run();
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.WriteLine("[error] " + e);
                }
            }
        }

        /// <summary>Runs a function on the main thread and gives its result.</summary>
        public Task<T> Invoke<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        public Task Invoke(Action action) => Invoke(() => { action(); return true; });
    }
}
