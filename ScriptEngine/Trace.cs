/*
 * Filters trace messages by level: Update raises onUpdated only when the message level is at least
 * TraceLevel, which starts at MILESTONE, so INFO (3) is dropped and ERROR (11) passes.
 */
using System;

namespace TelsaLio.ScriptEngine
{
    public class Trace
    {
        public TraceLevel TraceLevel = TraceLevel.MILESTONE;

        public event System.EventHandler<string> onUpdated;

        public void Update(TraceLevel infolevel, string info)
        {
            if( (int)infolevel >= (int)this.TraceLevel )
            {
                if(onUpdated != null)
                {
                    onUpdated(this, info);
                }
            }
        }
    }

    public enum TraceLevel : int
    {
        TRACE = 1,
        INFO = 3,
        MILESTONE = 8,
        Warning = 10,
        ERROR = 11,
        FATAL = 13
    }
}
