using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// Runs queued work one item at a time, in call order. The semaphore makes reading and
    /// replacing actionTask atomic, so two callers cannot chain onto the same predecessor.
    /// </summary>
    class ActionQueue
    {
        Semaphore accessSemaphore = new Semaphore(1, 1);
        Task actionTask;
        public Task Queue(Action action)
        {
            accessSemaphore.WaitOne();

            if (actionTask == null || actionTask.IsCompleted)
            {

                actionTask = Task.Run(() => action());

            }
            else
            {
                // ContinueWith runs whether the previous action finished, faulted or was
                // cancelled, so one failure does not stop later actions.
                actionTask = actionTask.ContinueWith(x => action());

            }
            var result = actionTask;
            accessSemaphore.Release();

            return result;
        }



        /// <summary>
        /// The given task is only waited on here, so its owner must start it. Waiting happens in
        /// queue order.
        /// </summary>
        public Task Queue(Task action)
        {
            accessSemaphore.WaitOne();

            if (actionTask == null || actionTask.IsCompleted || actionTask.IsCompleted || actionTask.IsCanceled)
            {

                if (actionTask != null)
                {
                    Logger.Default.Log(LoggerFlags.SDK, $"Latest Task : {actionTask.Id} - state : {actionTask.Status}");
                }
                actionTask = Task.Run(() => action.Wait());
                Logger.Default.Log(LoggerFlags.SDK, $"New Task : {actionTask.Id}");
            }
            else
            {
                Logger.Default.Log(LoggerFlags.SDK, $"Latest Task : {actionTask.Id} - state : {actionTask.Status}");
                var previousTask = actionTask;
                var newTask = Task.Run(() =>
                {
                    // WhenAny waits for the previous task however it ended, so a fault of its own
                    // stays with its caller and the given task is still waited on.
                    Task.WhenAny(previousTask).Wait();
                    action.Wait();
                });

                Logger.Default.Log(LoggerFlags.SDK, $"Queue new task {newTask.Id} after {actionTask.Id}");

                actionTask = newTask;

            }
            var result = actionTask;
            accessSemaphore.Release();

            return result;
        }
    }

    /// <summary>
    /// Starts the given actions in queue order and hands back their results; each starts after
    /// the one before has ended, whether that finished, faulted or was cancelled.
    /// </summary>
    class ActionQueue<T>
    {
        Semaphore accessSemaphore = new Semaphore(1, 1);
        Task actionTask;
        public Task<T> Queue(Func<Task<T>> action)
        {
            accessSemaphore.WaitOne();
            var result = (actionTask ?? Task.CompletedTask).ContinueWith(x => action()).Unwrap();
            actionTask = result;
            accessSemaphore.Release();

            return result;
        }
    }
}
