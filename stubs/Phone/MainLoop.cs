// Stand-in for the device's UI thread: one thread runs the posted work in order, with its own
// SynchronizationContext, so awaits in the app's handlers come back to it. An exception that escapes
// a piece of work ends the loop, as the app would end on a device.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Phone
{
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        readonly TaskCompletionSource<bool> ended = new TaskCompletionSource<bool>();

        /// <summary>
        /// Raised on the loop each time it has run all the work posted to it.
        /// </summary>
        public event Action Idle;

        public MainLoop()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == thread;

        /// <summary>
        /// The exception that ended the loop, or null.
        /// </summary>
        public Exception Error { get; private set; }

        public Task Ended => ended.Task;

        public override void Post(SendOrPostCallback callback, object state)
        {
            try
            {
                queue.Add(() => callback(state));
            }
            catch (InvalidOperationException)
            {
                // The loop has ended: work that comes after is dropped, as on a closed app.
            }
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (IsMainThread)
                callback(state);
            else
                Invoke(() => { callback(state); return true; });
        }

        /// <summary>
        /// Runs func on the loop and gives back its result, or the exception it threw.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsMainThread)
                return func();
            var result = new TaskCompletionSource<T>();
            Post(_ =>
            {
                try { result.SetResult(func()); }
                catch (Exception e) { result.SetException(e); }
            }, null);
            if (Task.WaitAny(result.Task, Ended) == 1)
                throw new InvalidOperationException("The app has ended: " + Error?.Message, Error);
            return result.Task.GetAwaiter().GetResult();
        }

        public void Stop() => queue.CompleteAdding();

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                    if (queue.Count == 0)
                        Idle?.Invoke();
                }
                catch (Exception e)
                {
                    Error = e;
                    queue.CompleteAdding();
                }
            }
            ended.SetResult(true);
        }
    }
}
