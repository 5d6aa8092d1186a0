/*
 * Starts the client as a single instance: the first process creates and owns a named mutex and
 * runs MainForm, and any later launch finds the mutex taken, shows a notice and exits.
 */
using System;
using System.Windows.Forms;

namespace NomSodDesktop
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the whole run.
        /// </summary>
        private static System.Threading.Mutex mutex;

        [STAThread]
        private static void Main()
        {
            bool createdNew;
            mutex = new System.Threading.Mutex(true, "NomSod-Client-SingleInstance-Mutex", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("NomSod is already running in the background / system tray.", "NomSod (นมสด 🐱)", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
