/*
 * Adapts a delegate to IProcessData so EMVTransactionBase can keep a list of handlers. A
 * synchronous action runs on the thread pool, and any exception is logged by its message rather
 * than rethrown.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public class ProcessDataAction : IProcessData
    {
        Func<IData, Task> action;
        public ProcessDataAction(Func<IData, Task> action)
        {
            this.action = action;
        }

        public ProcessDataAction(Action<IData> action)
        {
            this.action = (x) => Task.Run(() => 
            {
                action(x);
            }) ;
        }

        public async Task ProcessData(IData Data)
        {
            try
            {
                await action(Data);
            }
            catch(Exception e)
            {
                Logger.Default.Log(LoggerFlags.Failure, e.Message);
            }
        }
    }
}
