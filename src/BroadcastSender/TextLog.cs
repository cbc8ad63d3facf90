using System;
using System.IO;

namespace BroadcastSender
{
    public static class TextLog
    {
        private static object Locker = new object();
        /// <summary>
        /// Appends the text behind a time stamp to a fixed log file in the working folder; any
        /// failure is ignored.
        /// </summary>
        public static void Write(string lines)
        {
            try
            {
                lock (Locker)
                {
                    File.AppendAllText("TextLog.txt", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")
                        + "  " + lines + Environment.NewLine);
                }
            }
            catch (System.Exception) { }
        }
    }
}
