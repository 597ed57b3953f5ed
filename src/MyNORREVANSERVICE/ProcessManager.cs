/*
 * Looks up running processes by name, keeping the latest array and its count until disposal.
 * Disposal clears the array, forces garbage collection and closes shared performance counter
 * resources, once per instance.
 */
using System;
using System.Diagnostics;

namespace MyNORREVANSERVICE
{
    class ProcessManager : IDisposable
    {
        private Process[] Processes;

        /// <summary>
        /// Zero until GetProcessByName runs, then the length of its most recent result.
        /// </summary>
        private int processCount;

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// Goes through public Dispose, so Dispose(true) runs here as well.
        /// </summary>
        ~ProcessManager()
        {
            Dispose();
        }

        public Process[] GetProcessByName(string processName)
        {
            Processes = Process.GetProcessesByName(processName);
            processCount = Processes.Length;
            return Processes;
        }

        public int GetProcessCount()
        {
            return processCount;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Processes = null;
                }

                // Objects freed by finalizers are reclaimed by the second collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                PerformanceCounter.CloseSharedResources();
                disposedValue = true;

            }
        }

        // 添加此代码以正确实现处置模式。
        public void Dispose()
        {
            // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
