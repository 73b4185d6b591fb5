using System;

namespace GARRILIX.SimPanel.API
{
    /// <summary>
    /// A top-level window found by Windows.
    /// </summary>
    class Window
    {
        private IntPtr m_hWnd;

        public Window(string title, IntPtr hWnd, string moduleFileName)
        {
            m_hWnd = hWnd;
        }

        public IntPtr hWnd
        {
            get { return m_hWnd; }
        }
    }
}
