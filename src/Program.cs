using System;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Starts the tray application. There is no main window.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.Run(new MyApplicationContext());
    }
}
