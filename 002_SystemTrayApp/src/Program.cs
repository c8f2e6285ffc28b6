using System;
using System.Windows.Forms;

namespace SystemTrayApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Config.GetConfig();
            Application.Run(new STAApplicationContext());
        }
    }
}
