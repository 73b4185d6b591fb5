using System.Windows.Forms;
using System.Threading;

namespace GARRILIX.SimPanel.GUI.Forms
{
    /// <summary>
    /// Helper that allows for application wide modeless filedialog usage
    /// </summary>
    static class DialogInvoker
    {
        /// <summary>
        /// Shows the dialog on a separate STA thread, which file dialogs require, and blocks the
        /// caller until the dialog closes.
        /// </summary>
        public static DialogResult ShowDialog(FileDialog dialog)
        {
            DialogResult result = DialogResult.None;

            // Create a new thread and give it a runnable that shows the requested dialog.
            // If we are not running in our own thread the ShowDialog will be modeless to the
            // current thread only.
            ThreadStart threadDelegate = delegate()
            {
                // The result is written by the dialog thread; Join makes it visible to the caller
                // before it is returned.
                result = dialog.ShowDialog();
            };
            Thread newThread = new Thread(threadDelegate);
            newThread.SetApartmentState(ApartmentState.STA);

            // Start the new thread and wait for it to finish. While waiting we might let other
            // events pass the message pump (doesn't look like it though).
            newThread.Start();
            newThread.Join();

            // When the dialog closes pass the result back.
            return result;
        }

        /// <summary>
        /// Blocks the calling thread until the form is hidden; the worker thread pumps the form's
        /// messages while it waits on Visible.
        /// </summary>
        public static void ShowForm(System.Windows.Forms.Form form)
        {
            // Create a new thread and give it a runnable that shows the requested dialog.
            // If we are not running in our own thread the ShowDialog will be modeless to the
            // current thread only.
            ThreadStart threadDelegate = delegate()
            {
                form.Show();
                while (form.Visible)
                { Application.DoEvents(); }
            };
            Thread newThread = new Thread(threadDelegate);
            newThread.SetApartmentState(ApartmentState.STA);

            // Start the new thread and wait for it to finish. While waiting we might let other
            // events pass the message pump (doesn't look like it though).
            newThread.Start();
            newThread.Join();
        }
    }
}
