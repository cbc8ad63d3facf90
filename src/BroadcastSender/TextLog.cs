using System;

namespace BroadcastSender
{
    public static class TextLog
    {
        private static object Locker = new object();
        /// <summary>
        /// Takes the lock and writes nothing; the text is discarded.
        /// </summary>
        public static void Write(string lines)
        {
            try
            {
                lock (Locker)
                {   
                }
            }
            catch (System.Exception) { }
        }
    }
}
