/*
 * Runs the main form, FormMain, on an STA thread and lets only one instance run at a time: a named
 * mutex is taken before the form opens and released after its message loop ends.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Threading;

namespace SynoZa
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Mutex miSingleton = new Mutex(true, "SynoZa", out bool premiereInstance);
            // Another process already holds the mutex, so this one reports the error and quits.
            if (!premiereInstance)
            {
                MessageBox.Show("L'application est déjà en cours d'execution", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                miSingleton.Dispose();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());

            miSingleton.Dispose();
        }
    }
}
