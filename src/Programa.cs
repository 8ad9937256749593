/*
 * Starts the message loop with the installer window as main form.
 */
using System;
using System.Windows.Forms;

internal static class Programa
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Ventana());
    }
}
