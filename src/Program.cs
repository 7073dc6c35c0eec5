using System;
using System.Windows.Forms;

namespace LuciaWindowsApplication
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The database file is the first argument, else measurements.db in the working folder.
            string path = args.Length > 0 ? args[0] : "measurements.db";
            Application.EnableVisualStyles();
            Application.Run(new MainForm(path));
        }
    }
}
