/*
 * An exception type that carries only a message and adds nothing else.
 */
using System;

namespace TelsaLio.ScriptEngine
{
    public class ScriptEngineIgnoreException : Exception
    {
        public ScriptEngineIgnoreException(string message)
            : base(message)
        {
        }
    }
}
