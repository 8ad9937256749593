/*
 * Integration tests that drive the real installer window in-process. Controls are found by type
 * among the window's children and clicked by sending window messages, and the thread pumps
 * messages until a condition holds. Results are checked through files under the test's data
 * folder, through the requests the local server logged since the test began, and through the texts
 * of any dialogs, which a timer records and closes as they open. Some tests hide a served file or
 * start a launcher process to force the fallback, failure or refusal paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Cada prueba abre una Ventana nueva con XDG_DATA_HOME en una carpeta nueva; stubs/run sirve GitHub.
public class PruebasVentana : IDisposable
{
    /// <summary>
    /// SERVIDO names a path inside the stubs folder; that directory holds the served tree and the
    /// server's request log.
    /// </summary>
    static readonly string Stubs = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SERVIDO"));
    static readonly string Descargas = Path.Combine(Stubs, "servido", "github.com");
    static readonly string Registro = Path.Combine(Stubs, "servidor.log");

    Ventana ventana;
    string datos, prism;
    /// <summary>
    /// This is the log length when the test began; Peticiones returns only the text appended after
    /// it.
    /// </summary>
    int inicioRegistro;
    List<string> mensajes = new List<string>();
    System.Windows.Forms.Timer cerrarMensajes = new System.Windows.Forms.Timer();

    public PruebasVentana()
    {
        datos = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        prism = Path.Combine(datos, "Blockworld", "Prism");
        // The variable is set before the window is built; the assertions expect installer output
        // under datos/Blockworld.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", datos);
        inicioRegistro = File.ReadAllText(Registro).Length;
        ventana = new Ventana();
        ventana.Show();
        cerrarMensajes.Interval = 100;
        // A Forms timer ticks only while messages are pumped, including inside a message box's
        // modal loop, so each dialog has its private msgbox_text recorded and is closed instead of
        // blocking the test. The open forms are copied first because closing one changes
        // Application.OpenForms.
        cerrarMensajes.Tick += delegate
        {
            List<Form> abiertas = new List<Form>();
            foreach (Form f in Application.OpenForms) abiertas.Add(f);
            foreach (Form f in abiertas)
            {
                if (f == ventana) continue;
                mensajes.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                f.Close();
            }
        };
        cerrarMensajes.Start();
        Application.DoEvents();
    }

    public void Dispose()
    {
        cerrarMensajes.Stop();
        // The window may already be gone after Abrir has closed the installer.
        if (!ventana.IsDisposed) ventana.Close();
        if (Directory.Exists(datos)) Directory.Delete(datos, true);
    }

    List<T> Buscar<T>() where T : Control
    {
        List<T> l = new List<T>();
        // Only direct children of the window are searched, in Controls order; the tests rely on
        // that order for Boton [0] (install or retry) and [1] (open).
        foreach (Control c in ventana.Controls)
            if (c is T) l.Add((T)c);
        return l;
    }

    Label Etiqueta(string empieza)
    {
        foreach (Label l in Buscar<Label>())
            if (l.Text.StartsWith(empieza)) return l;
        return null;
    }

    static void Clic(Control c)
    {
        // WndProc is protected, so reflection delivers the left button-down and then button-up
        // messages straight to the control, which WinForms turns into a Click. DoEvents then runs
        // whatever they queued.
        MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (int mensaje in new int[] { 0x201, 0x202 })
            wndProc.Invoke(c, new object[] { Message.Create(c.Handle, mensaje, (IntPtr)1, (IntPtr)0x000A000A) });
        Application.DoEvents();
    }

    static void Esperar(Func<bool> hecho)
    {
        Stopwatch reloj = Stopwatch.StartNew();
        // Polls every 20 ms for up to 60 seconds while pumping messages; the final check
        // re-evaluates the condition, so a timeout fails the test.
        while (!hecho() && reloj.Elapsed.TotalSeconds < 60)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(hecho());
    }

    void Instalar(int tarjeta)
    {
        Clic(Buscar<Tarjeta>()[tarjeta]);
        Clic(Buscar<Boton>()[0]);
        // Either the second button showing (success) or the first one relabelled Reintentar
        // (failure) ends the wait.
        Esperar(delegate { return Buscar<Boton>()[1].Visible || Buscar<Boton>()[0].Text == "Reintentar"; });
    }

    string Leer(params string[] ruta)
    {
        return File.ReadAllText(Path.Combine(prism, Path.Combine(ruta)));
    }

    // Instala sin que el servidor tenga el fichero, que luego vuelve a su sitio.
    static void SinServir(string fichero, ThreadStart hacer)
    {
        File.Move(fichero, fichero + ".guardado");
        // The finally block puts the file back even if the install throws, so later tests find it
        // served.
        try { hacer(); }
        finally { File.Move(fichero + ".guardado", fichero); }
    }

    string Peticiones()
    {
        return File.ReadAllText(Registro).Substring(inicioRegistro);
    }

    [Fact]
    public void ElegirMarcaSoloLaTarjetaPulsada()
    {
        List<Tarjeta> tarjetas = Buscar<Tarjeta>();
        // The first card starts marked, and a click moves the mark, leaving exactly one card
        // marked.
        Assert.True(tarjetas[0].Marcada);
        Assert.False(tarjetas[1].Marcada || tarjetas[2].Marcada);

        Clic(tarjetas[2]);
        Assert.False(tarjetas[0].Marcada || tarjetas[1].Marcada);
        Assert.True(tarjetas[2].Marcada);
    }

    [Fact]
    public void InstalarLimpio()
    {
        // Card 0 installs the plain pack only, with no Blockworld-extras instance.
        Instalar(0);

        Assert.Contains("/releases/download/11.2.0/PrismLauncher-Windows-MinGW-w64-Portable-11.2.0.zip", Peticiones());
        Assert.True(File.Exists(Path.Combine(prism, "prismlauncher.exe")));
        Assert.Equal("", Leer("portable.txt"));
        Assert.Contains("SelectedInstance=Blockworld\r\n", Leer("prismlauncher.cfg"));
        Assert.Contains("MaxMemAlloc=", Leer("prismlauncher.cfg"));
        string cfg = Leer("instances", "Blockworld", "instance.cfg");
        Assert.Contains("name=Blockworld\r\n", cfg);
        Assert.Contains("PreLaunchCommand=\\\"$INST_JAVA\\\" -jar packwiz-installer-bootstrap.jar " + Config.UrlLimpio + "\r\n", cfg);
        string mmc = Leer("instances", "Blockworld", "mmc-pack.json");
        Assert.Contains("\"uid\": \"net.minecraft\", \"version\": \"" + Config.Minecraft + "\"", mmc);
        Assert.Contains("\"uid\": \"net.fabricmc.fabric-loader\", \"version\": \"" + Config.Fabric + "\"", mmc);
        Assert.Equal("jar de prueba\n", Leer("instances", "Blockworld", "minecraft", "packwiz-installer-bootstrap.jar"));
        Assert.True(File.Exists(Path.Combine(prism, "icons", "blockworld.png")));
        Assert.True(File.Exists(Path.Combine(datos, "Blockworld", "blockworld.ico")));
        Assert.False(Directory.Exists(Path.Combine(prism, "instances", "Blockworld-extras")));
        Assert.True(Etiqueta("¡Instalado!").Visible);
        Assert.Equal("Abrir Blockworld", Buscar<Boton>()[1].Text);
        Assert.Empty(mensajes);
    }

    [Fact]
    public void InstalarLosDosRespetaLaConfiguracionQueYaHay()
    {
        // The existing config and pack files must survive byte for byte while card 2 adds both
        // instances.
        Directory.CreateDirectory(Path.Combine(prism, "instances", "Blockworld"));
        File.WriteAllText(Path.Combine(prism, "prismlauncher.cfg"), "[General]\r\nSelectedInstance=Otra\r\n");
        File.WriteAllText(Path.Combine(prism, "instances", "Blockworld", "mmc-pack.json"), "{}");

        Instalar(2);

        Assert.Contains("name=Blockworld\r\n", Leer("instances", "Blockworld", "instance.cfg"));
        Assert.Contains("name=Blockworld (con extras)\r\n", Leer("instances", "Blockworld-extras", "instance.cfg"));
        Assert.Contains(Config.UrlExtras, Leer("instances", "Blockworld-extras", "instance.cfg"));
        Assert.Equal("[General]\r\nSelectedInstance=Otra\r\n", Leer("prismlauncher.cfg"));
        Assert.Equal("{}", Leer("instances", "Blockworld", "mmc-pack.json"));
    }

    [Fact]
    public void SinZipEnLaUltimaVersionSeInstalaLaDeReserva()
    {
        string zip = Path.Combine(Descargas, "PrismLauncher", "PrismLauncher", "releases", "download", "11.2.0", "PrismLauncher-Windows-MinGW-w64-Portable-11.2.0.zip");
        // With the 11.2.0 zip missing, the installer must fall back to requesting 11.1.1.
        SinServir(zip, delegate { Instalar(0); });

        Assert.Contains("/releases/download/11.1.1/PrismLauncher-Windows-MinGW-w64-Portable-11.1.1.zip", Peticiones());
        Assert.True(File.Exists(Path.Combine(prism, "prismlauncher.exe")));
    }

    [Fact]
    public void SiFallaUnaDescargaSePuedeReintentar()
    {
        string jar = Path.Combine(Descargas, "packwiz", "packwiz-installer-bootstrap", "releases", "download", "v0.0.3", "packwiz-installer-bootstrap.jar");
        SinServir(jar, delegate { Instalar(1); });

        // A failed download shows exactly one error box, re-enables the install button and every
        // card, and keeps the open button hidden.
        Assert.StartsWith("No se pudo instalar:", Assert.Single(mensajes));
        Assert.NotNull(Etiqueta("Algo ha fallado."));
        Assert.True(Buscar<Boton>()[0].Enabled);
        Assert.False(Buscar<Boton>()[1].Visible);
        foreach (Tarjeta t in Buscar<Tarjeta>()) Assert.True(t.Enabled);
    }

    [Fact]
    public void ConPrismAbiertoAvisaYNoInstala()
    {
        // The test waits until a process named prismlauncher is visible before clicking; the
        // finally block kills it even if the wait fails.
        Process abierto = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "prismlauncher"), "prismlauncher.exe") { WorkingDirectory = Stubs, UseShellExecute = false });
        try
        {
            Esperar(delegate { return Process.GetProcessesByName("prismlauncher").Length > 0; });
            Clic(Buscar<Boton>()[0]);
        }
        finally { abierto.Kill(); }

        Assert.Equal(new string[] { "Cierra Prism Launcher antes de instalar." }, mensajes);
        Assert.False(Directory.Exists(Path.Combine(datos, "Blockworld")));
        Assert.True(Buscar<Boton>()[0].Enabled);
    }

    [Fact]
    public void AbrirArrancaPrismYCierraElInstalador()
    {
        Instalar(0);
        Clic(Buscar<Boton>()[1]);

        string log = Path.Combine(prism, "prismlauncher.log");
        Esperar(delegate { return File.Exists(log); });
        // The launched program writes its log only once it is running. pkill -f matches the
        // installed exe path in the full command line.
        Process.Start("pkill", "-f " + Path.Combine(prism, "prismlauncher.exe")).WaitForExit();
        // The log lists the single instance and shows it selected, and launching has closed the
        // installer window.
        Assert.Equal("Instancia: Blockworld\nSelectedInstance=Blockworld\n", File.ReadAllText(log));
        Assert.True(ventana.IsDisposed);
    }
}
