/*
 * Entry point that sets up Windows Forms and runs FormMain on an STA thread until that form
 * closes.
 */
using System;
using System.Windows.Forms;
using HydraFlash.Forms;

namespace HydraFlash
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
