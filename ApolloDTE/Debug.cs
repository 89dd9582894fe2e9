/*
 * Logging entry points by severity: trace, error, critical, function and application. Every body
 * is empty, so calls have no effect.
 */
namespace ApolloDTE
{
    static class Debug
    {
        public static void Trace(string Info)
        {
        }

        public static void Error(string Info)
        {
        }

        public static void Critical(string Info)
        {
        }

        public static void Function(string Info)
        {
        }

        public static void Application(string Info)
        {
        }
    }
}
