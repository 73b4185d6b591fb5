/*
 * Collects the top-level windows titled exactly "SIMATIC WinCC flexible Runtime" and serves them
 * to foreach loops. Each constructor runs EnumWindows right away with EvalWindow as the callback.
 * EvalWindow filters each window by visibility, title and a list of excluded handles, and adds
 * each accepted one to wndArray as a Window. The object is its own enumerator, so all loops over
 * it share one position, and a second pass sees nothing until Reset is called.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace GARRILIX.SimPanel.API
{
    class Windows : IEnumerable, IEnumerator
    {
        private bool m_invisible = false;
        private bool m_notitle = false;
        /// <summary>
        /// When set, every entry must be a Window, since EvalWindow casts each one; windows whose
        /// handle appears here are left out.
        /// </summary>
        private ArrayList m_bannedWindows = null;

        // Enum the windows
        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        static extern int GetWindowText(int hWnd, StringBuilder title, int size);
        [DllImport("user32.dll", EntryPoint = "GetWindowModuleFileName")]
        static extern int GetWindowModuleFileName(int hWnd, StringBuilder title, int size);
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        static extern int EnumWindows(EnumWindowsProc ewp, int lParam);
        //delegate used for dumping
        public delegate bool EnumWindowsProc(int hWnd, int lParam);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        static extern bool IsWindowVisible(int hWnd);

        private int m_Position = -1; //enumerators are positioned before the first element until the first MoveNext() call.
        private ArrayList wndArray = new ArrayList();

        // For each window...
        public Windows(bool Invisible, bool Untitled, ArrayList bannedWindows)
        {
            m_invisible = Invisible;
            m_notitle = Untitled;
            m_bannedWindows = bannedWindows;

            Windows.EnumWindowsProc ewp = new EnumWindowsProc(EvalWindow);
            EnumWindows(ewp, 0);
        }

        /// <summary>
        /// Leaves both flags false and the banned list null, so only visible, titled windows pass.
        /// </summary>
        public Windows()
        {
            Windows.EnumWindowsProc ewp = new EnumWindowsProc(EvalWindow);
            EnumWindows(ewp, 0); 
        }

        // Check to see if a window should be dumped out.
        private bool EvalWindow(int hWnd, int lParam)
        {
            // Returning true tells EnumWindows to keep going, so each rejection only skips that
            // window and never stops the enumeration.
            if (!m_invisible)
                if (!IsWindowVisible(hWnd))
                    return true; //ignore this window if it is not visible
            StringBuilder text = new StringBuilder(256);
            StringBuilder windowModuleName = new StringBuilder(256);

            GetWindowModuleFileName(hWnd, windowModuleName, 256);
            // Both buffers hold 256 characters, so longer titles or module paths come back cut to
            // 255.
            GetWindowText(hWnd, text, 256);

            if (!m_notitle)
                if (text.Length == 0)
                    return true;

            // Only keep WinCC flexible Runtime windows
            if (!text.ToString().Equals("SIMATIC WinCC flexible Runtime"))
                return true;

            if (m_bannedWindows != null)
                foreach (Window wnd in m_bannedWindows)
                    if (wnd.hWnd == new IntPtr(hWnd))
                        return true;

            wndArray.Add(new Window(text.ToString(), new IntPtr(hWnd), windowModuleName.ToString()));

            return true;   
        }
        
        public IEnumerator GetEnumerator() 
        {
            return (IEnumerator)this;
        }

        public bool MoveNext()
        {
            m_Position++;
            if (m_Position < wndArray.Count)
                return true;
            else
                return false;   
        }
    
        public void Reset()
        {
            m_Position = -1;
        }

        public object Current 
        {
            get 
            {
                // Before the first MoveNext, or once MoveNext has returned false, the index is out
                // of range and ArrayList throws.
                return (wndArray[m_Position]);
            }
        }
    }
}
