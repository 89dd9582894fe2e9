using System;
using System.Diagnostics;
namespace AESDUKPTCore.Common
{
    /// <summary>
    /// All output goes through Debug.Print, which only runs in DEBUG builds, so release builds
    /// write nothing.
    /// </summary>
    public static class LogManager
    {
        #region Public Methods
        /// <summary>
        /// Log message
        /// </summary>
        /// <param name="msg"></param>
        public static void Log(string msg)
        {
            Debug.Print(msg);
        }

        /// <summary>
        /// Log message, 
        /// </summary>
        /// <param name="description"></param>
        /// <param name="msg"></param>
        public static void Log(string description, string msg)
        {
            Debug.Print(string.Format("{0} = {1}", description, msg));
        }

        /// <summary>
        /// Log message
        /// </summary>
        /// <param name="data"></param>
        public static void Log(byte[] data)
        {
            // Bytes print as uppercase hex without dashes, e.g. {0x0A, 0x1B} gives "0A1B"; null
            // data throws.
            Debug.Print(BitConverter.ToString(data).Replace("-", ""));
        }

        /// <summary>
        /// Log message,  
        /// </summary>
        /// <param name="description"></param>
        /// <param name="data"></param>
        public static void Log(string description, byte[] data)
        {
            Debug.Print(string.Format("{0} = {1}", description, BitConverter.ToString(data).Replace("-", "")));
        }
        #endregion
    }
}
