using System;
using System.Threading;

namespace velrito.winclient.WinClientEA
{
    /// <summary>
    /// Ends the whole process once the thread that made it has ended, so that no thread still
    /// sleeping keeps the program alive after Exit.
    /// </summary>
    public class KillerThread
    {
        private Thread mainThread = Thread.CurrentThread;

        public void kill()
        {
            // Keeps the process alive no longer than the program itself.
            Thread.CurrentThread.IsBackground = true;
            mainThread.Join();
            Environment.Exit(0);
        }
    }
}
