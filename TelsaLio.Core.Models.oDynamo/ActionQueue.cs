/*
 * Runs queued jobs one after another, each starting only once the previously queued job has ended.
 * Both Queue overloads hold a one-slot semaphore while they read and replace actionTask, the tail
 * of the chain, so two callers cannot chain onto the same tail. A job starts with a fresh Task.Run
 * when there is no tail or the tail has ended. Otherwise it is chained behind the tail. The task
 * returned to the caller becomes the new tail.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.oDynamo
{
     class ActionQueue
    {       
        /// <summary>
        /// One-slot lock around actionTask. Each WaitOne below is paired with a Release before
        /// returning, or every later caller would block.
        /// </summary>
        Semaphore accessSemaphore = new Semaphore(1, 1);
        Task actionTask = null;

        public Task Queue(Action action)
        {
            accessSemaphore.WaitOne();
            if (actionTask == null || actionTask.IsCompleted)
            {
                actionTask = Task.Run(()=> {
                    action();
                });
            }
            else
            {
                // ContinueWith runs the action even if the previous task faulted or was cancelled,
                // so one failure does not halt the chain.
                actionTask = actionTask.ContinueWith((x) => {                   
                    action();
                });
            }
            var Result = actionTask;
            accessSemaphore.Release();
            return Result;
        }

        

        public Task Queue(Task action)
        {
            accessSemaphore.WaitOne();
            if (actionTask == null || actionTask.IsCompleted || actionTask.IsCompleted || actionTask.IsCanceled)
            {
                if (actionTask != null)
                {
                    TelsaLio.Logger.Default.Log(LoggerFlags.Debug, $"Latest Task : {actionTask.Id} - state : {actionTask.Status}");
                }
                actionTask = Task.Run(() =>
                {
                    // Blocks a pool thread until the supplied task ends, and a fault in it faults
                    // the returned task.
                    action.Wait();
                });
                TelsaLio.Logger.Default.Log(LoggerFlags.Debug, $"New Task : {actionTask.Id}");
            }
            else
            {
                TelsaLio.Logger.Default.Log(LoggerFlags.Debug, $"Latest Task : {actionTask.Id} - state : {actionTask.Status}");
                var previousTask = actionTask;
                var newTask = Task.Run(()=>
                {                    
                    // WhenAny waits for the previous job however it ended, so its fault stays
                    // with its own caller and action is still awaited.
                    Task.WhenAny(previousTask).Wait();
                    action.Wait();
                });
                TelsaLio.Logger.Default.Log(LoggerFlags.Debug, $"Queue new task {newTask.Id} after {actionTask.Id}");
                actionTask = newTask;
            }
            var Result = actionTask;
            accessSemaphore.Release();
            return Result;
        }
    }
}
