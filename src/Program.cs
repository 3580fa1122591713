using System;
using System.Windows.Forms;

namespace VelvaRix
{
    static class Program
    {
        /// <summary>
        /// Asks for the settings until they are stored, then runs the tray icon and its timer with
        /// no window shown.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Config.Configuracao();
            Form1 form = new Form1();
            form.StartTimer();
            Application.Run();
        }
    }
}
