/*
 * Starts the configured HMI runtime on a box's project file, waits for a window no other box has
 * claimed, and reparents that window into the box at the box's size. A static list shared by all
 * instances, locked on each use, records the claimed windows so two boxes starting together never
 * take the same one. Stop gives the window back to the list and kills and disposes the process,
 * whether or not Start found a window.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using GARRILIX.SimPanel.API;
using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.Settings;

namespace GARRILIX.SimPanel.HMI
{
    /// <summary>
    /// Runs the HMI runtime for one HMI box and embeds the runtime's window in the box.
    /// </summary>
    internal class WinCCFlexible
    {
        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("user32.dll")]
        static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// Sequential layout with four ints in this order matches what GetWindowRect fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Windows embedded by any box, banned for the others.
        /// </summary>
        private static ArrayList ms_embeddedWindows = new ArrayList();
        private Process m_process;
        private Window m_window;

        public void Start(FormHmi hmi)
        {
            // The project path is quoted so a path with spaces reaches the runtime as one
            // argument.
            m_process = Process.Start(AppSettings.HmiRuntimePath, "\"" + hmi.HmiProjectPath + "\"");

            // The runtime's window is waited for up to 30 s.
            for (int count = 0; count < 300 && m_window == null; count++)
            {
                // Sleeps before each look, so the first check comes 100 ms after the launch.
                Thread.Sleep(100);
                lock (ms_embeddedWindows)
                {
                    // Takes the first window the enumeration yields with the claimed list passed
                    // in, and claims it inside the same lock so no other box can take it too.
                    foreach (Window wnd in new Windows(false, false, ms_embeddedWindows))
                    {
                        m_window = wnd;
                        ms_embeddedWindows.Add(wnd);
                        break;
                    }
                }
            }
            // After 300 tries without a window the process is left running; Stop still kills it.
            if (m_window == null)
                return;

            if (hmi.SizeAutodetect)
            {
                RECT rect;
                GetWindowRect(m_window.hWnd, out rect);
                // Example: a window from (100, 50) to (740, 530) gives the box 640 by 480.
                hmi.Size = new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
            }
            // The window becomes a child of the box and is moved to its top-left corner at the
            // box's size, after any autodetected resize.
            SetParent(m_window.hWnd, hmi.Handle);
            MoveWindow(m_window.hWnd, 0, 0, hmi.Width, hmi.Height, true);
        }

        public void Stop()
        {
            if (m_window != null)
            {
                // Released under the same lock used for claiming.
                lock (ms_embeddedWindows)
                    ms_embeddedWindows.Remove(m_window);
                m_window = null;
            }
            if (m_process != null)
            {
                if (!m_process.HasExited)
                    m_process.Kill();
                // Waits even after Kill so the process has ended before it is disposed.
                m_process.WaitForExit();
                m_process.Dispose();
                m_process = null;
            }
        }
    }
}
