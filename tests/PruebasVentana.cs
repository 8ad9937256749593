using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class PruebasVentana : IDisposable
{
    Ventana ventana;

    public PruebasVentana()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        ventana = new Ventana();
        ventana.Show();
        Application.DoEvents();
    }

    public void Dispose()
    {
        if (!ventana.IsDisposed) ventana.Close();
    }

    List<T> Buscar<T>() where T : Control
    {
        List<T> l = new List<T>();
        foreach (Control c in ventana.Controls)
            if (c is T) l.Add((T)c);
        return l;
    }

    static void Clic(Control c)
    {
        MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (int mensaje in new int[] { 0x201, 0x202 })
            wndProc.Invoke(c, new object[] { Message.Create(c.Handle, mensaje, (IntPtr)1, (IntPtr)0x000A000A) });
        Application.DoEvents();
    }

    [Fact]
    public void ElegirMarcaSoloLaTarjetaPulsada()
    {
        List<Tarjeta> tarjetas = Buscar<Tarjeta>();
        Assert.True(tarjetas[0].Marcada);
        Assert.False(tarjetas[1].Marcada || tarjetas[2].Marcada);

        Clic(tarjetas[2]);
        Assert.False(tarjetas[0].Marcada || tarjetas[1].Marcada);
        Assert.True(tarjetas[2].Marcada);
    }
}
