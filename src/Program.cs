using System;
using System.Windows.Forms;

namespace Jellyfish_Connect
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks on the message loop until the main form closes.
            Application.Run(new Form1());
        }
    }
}
