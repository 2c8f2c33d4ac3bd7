using System;
using System.Collections.Concurrent;
using System.Threading;
using Pipefish.Diagnostics;

namespace Pipefish.Async
{
    /// <summary>
    /// Runs queued actions one at a time, in the order added, on a single thread-pool thread.
    /// Dispose blocks until every action added before it has run.
    /// </summary>
    public class ActionQueue : IDisposable
    {
        private readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();
        private readonly BlockingCollection<Action> collection;
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim();

        public ActionQueue()
        {
            collection = new BlockingCollection<Action>(actions);
        }

        public void Start()
        {
            ThreadPool.QueueUserWorkItem(
                _ => 
                {
                    try
                    {
                        while (collection.IsCompleted == false)
                        {
                            try
                            {
                                var action = collection.Take();
                                // Enqueue accepts null, and a null action is skipped here.
                                if (action != null)
                                    action();
                            }
                            catch (InvalidOperationException)
                            {   // Can happen if Dispose() is called whilst this thread is inside a collection.Take()
                                // In this situation, collection.IsCompleted is still false, but the docs for
                                // BlockingCollection.Take() state that an InvalidOperationException is thrown
                                // if the collection is marked as complete, or it becomes marked as complete while
                                // we're waiting.
                            }
                            catch (Exception ex)
                            {   // A failed action is logged, and the actions after it still run
                                Log.Error(ex, ex.Message);
                            }
                        }

                        // Set only after the loop has drained the queue, so Dispose returns only
                        // once every earlier action has finished.
                        finished.Set();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, ex.Message);
                    }
                });
        }

        public void Enqueue(Action callback)
        {
            // Throws InvalidOperationException once Dispose has called CompleteAdding.
            collection.Add(callback);
        }

        public void Dispose()
        {
            collection.CompleteAdding();
            finished.Wait();
        }
    }
}
