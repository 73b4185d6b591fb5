using System;
using System.Threading;

namespace GARRILIX.SimPanel.COM
{
    /// <summary>
    /// Collects garbage every interval until stopped, so the finalizers of released COM objects
    /// run and give back their counts.
    /// </summary>
    internal class GarbageCollection
    {
        private int m_interval;
        private ManualResetEvent m_stop = new ManualResetEvent(false);
        private ManualResetEvent m_stopped = new ManualResetEvent(false);

        public GarbageCollection(int interval)
        {
            m_interval = interval;
        }

        public void GCWatch()
        {
            // The watcher does not keep the process alive.
            Thread.CurrentThread.IsBackground = true;
            // No wait for pending finalizers here: a finalizer may be the one waiting for this
            // thread to stop.
            while (!m_stop.WaitOne(m_interval))
                GC.Collect();
            m_stopped.Set();
        }

        public void StopThread()
        {
            m_stop.Set();
        }

        public void WaitForThreadToStop()
        {
            m_stopped.WaitOne();
        }
    }
}
