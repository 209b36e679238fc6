/*
 * Starts the application with visual styles enabled and runs FormMain as the main window.
 */
using System;
using System.Windows.Forms;

namespace b2pmr
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
        }
    }
}
