/*
 * Runs a Windows Forms installer that puts a portable Prism Launcher under the user's local
 * application data folder and adds one or two modpack instances to it. Clicking Instalar records
 * the chosen card and starts a background thread. That thread gets Prism if it is missing, writes
 * the launcher config, downloads the packwiz bootstrap jar, builds each instance and makes
 * shortcuts. Progress and the final or error screen reach the UI only through BeginInvoke. The
 * fields quiereLimpio and quiereExtras are set on the UI thread before the thread starts and are
 * only read afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Pack settings in one place: the folder and shortcut names, the two pack.toml URLs given to the
/// bootstrap, and the game and loader versions written into each new mmc-pack.json.
/// </summary>
internal static class Config
{
    public const string NombrePack = "Blockworld";
    public const string UrlLimpio  = "https://modpack.example/limpio/pack.toml";
    public const string UrlExtras  = "https://modpack.example/extras/pack.toml";
    public const string Minecraft  = "26.1.2";
    public const string Fabric     = "0.20.1";
}

internal class Ventana : Form
{
    /// <summary>
    /// Fallback Prism download, used whenever the releases API call fails or no matching asset is
    /// found.
    /// </summary>
    const string PrismReserva = "https://github.com/PrismLauncher/PrismLauncher/releases/download/11.1.1/PrismLauncher-Windows-MinGW-w64-Portable-11.1.1.zip";
    const string PrismApi = "https://api.github.com/repos/PrismLauncher/PrismLauncher/releases/latest";
    const string BootstrapUrl = "https://github.com/packwiz/packwiz-installer-bootstrap/releases/latest/download/packwiz-installer-bootstrap.jar";

    Tarjeta tLimpio, tExtras, tAmbos;
    Boton bInstalar, bAbrir;
    Barra barra;
    Label estado, elige, donde, pasos;

    /// <summary>
    /// carpeta is the install root under LocalApplicationData, so no elevation is needed; prism is
    /// the Prism folder inside it.
    /// </summary>
    string carpeta, prism;
    bool quiereLimpio, quiereExtras;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int valor, int tam);

    public Ventana()
    {
        // Set before any request so every download in this class negotiates TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Config.NombrePack);
        prism = Path.Combine(carpeta, "Prism");

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Instalar " + Config.NombrePack;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 500);
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Tema.Fondo;
        ForeColor = Tema.Texto;
        DoubleBuffered = true;

        try { Icon = new Icon(Recurso("icono.ico")); } catch { }

        Cabecera arriba = new Cabecera(Image.FromStream(Recurso("icono.png")));
        arriba.SetBounds(0, 0, 640, 140);
        Controls.Add(arriba);

        elige = Etiqueta("Elige tu versión", 32, 160, 576, 24, 11.5f, true, Tema.Texto);

        tLimpio = NuevaTarjeta("Limpio", "El modpack tal cual. Más ligero para ordenadores normales.", "RECOMENDADO", 32);
        tExtras = NuevaTarjeta("Con extras", "Además shaders (Iris) y descargar texturas y shaders desde el juego.", "SHADERS", 228);
        tAmbos  = NuevaTarjeta("Los dos", "Dos instancias en Prism: eliges con cuál jugar cada vez.", "", 424);
        // The first card starts selected, so Empezar always finds at least one card marked.
        tLimpio.Marcada = true;

        donde = Etiqueta("Se instala en " + carpeta + "  ·  no necesita administrador", 32, 344, 576, 20, 8.5f, false, Tema.TextoSuave);

        barra = new Barra();
        barra.SetBounds(32, 378, 576, 8);
        Controls.Add(barra);

        estado = Etiqueta("Tarda un par de minutos. Necesitas tener Minecraft comprado con tu cuenta de Microsoft.",
                          32, 394, 576, 40, 9.5f, false, Tema.TextoSuave);

        // The steps label covers the card area and stays hidden until the install succeeds and the
        // cards are hidden.
        pasos = Etiqueta("", 32, 196, 576, 140, 10.5f, false, Tema.Texto);
        pasos.Visible = false;

        bInstalar = new Boton("Instalar");
        bInstalar.SetBounds(448, 440, 160, 42);
        bInstalar.Click += delegate { Empezar(); };
        Controls.Add(bInstalar);

        bAbrir = new Boton("Abrir " + Config.NombrePack);
        bAbrir.SetBounds(408, 440, 200, 42);
        bAbrir.Visible = false;
        bAbrir.Click += delegate { Abrir(); };
        Controls.Add(bAbrir);

        ResumeLayout(false);

        KeyPreview = true;
        // Enter opens Prism after a finished install, otherwise starts one; while installing,
        // bInstalar is disabled, so Enter does nothing.
        KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            if (bAbrir.Visible) Abrir();
            else if (bInstalar.Enabled) Empezar();
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int oscuro = 1;
            // Sets attribute 20 to 1 and tries attribute 19 only if the first call returns a
            // nonzero result; any exception, such as a missing dwmapi entry point, is swallowed so
            // the window still opens.
            if (DwmSetWindowAttribute(Handle, 20, ref oscuro, 4) != 0)
                DwmSetWindowAttribute(Handle, 19, ref oscuro, 4);
        }
        catch { }
    }

    Label Etiqueta(string texto, int x, int y, int an, int al, float tam, bool negrita, Color color)
    {
        Label l = new Label();
        l.Text = texto;
        l.Font = new Font(negrita ? "Segoe UI Semibold" : "Segoe UI", tam);
        l.ForeColor = color;
        l.BackColor = Tema.Fondo;
        l.SetBounds(x, y, an, al);
        Controls.Add(l);
        return l;
    }

    Tarjeta NuevaTarjeta(string titulo, string desc, string etiqueta, int x)
    {
        Tarjeta t = new Tarjeta(titulo, desc, etiqueta);
        t.SetBounds(x, 194, 184, 136);
        // The handler reads the three card fields at click time, after all three are assigned, and
        // leaves only the clicked card marked, so the cards act like radio buttons.
        t.Elegida += delegate
        {
            tLimpio.Marcada = (t == tLimpio);
            tExtras.Marcada = (t == tExtras);
            tAmbos.Marcada = (t == tAmbos);
        };
        Controls.Add(t);
        return t;
    }

    static Stream Recurso(string nombre)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre);
    }

    void Empezar()
    {
        // Only checks for a running process named prismlauncher; if one is found, nothing is
        // disabled and no thread starts.
        if (Process.GetProcessesByName("prismlauncher").Length > 0)
        {
            MessageBox.Show(this, "Cierra Prism Launcher antes de instalar.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Los dos sets both flags, so Instalar builds two instances in that case.
        quiereLimpio = tLimpio.Marcada || tAmbos.Marcada;
        quiereExtras = tExtras.Marcada || tAmbos.Marcada;

        bInstalar.Enabled = false;
        bInstalar.Text = "Instalando...";
        tLimpio.Enabled = tExtras.Enabled = tAmbos.Enabled = false;

        // A background thread, so an open download does not keep the process alive after the
        // window closes.
        new Thread(new ThreadStart(Instalar)) { IsBackground = true }.Start();
    }

    void Estado(string texto, int porcentaje)
    {
        // Marshals to the UI thread; a negative percentage switches the bar to its Ocupado state
        // instead of a value, and the text colour is reset in case an earlier failure turned it
        // red.
        BeginInvoke(new MethodInvoker(delegate
        {
            estado.Text = texto;
            estado.ForeColor = Tema.Texto;
            if (porcentaje >= 0) barra.Valor = porcentaje;
            else barra.Ocupado = true;
        }));
    }

    void Instalar()
    {
        try
        {
            Directory.CreateDirectory(carpeta);

            string exe = Path.Combine(prism, "prismlauncher.exe");
            // An existing prismlauncher.exe skips the download, so a retry or a reinstall keeps
            // the current Prism.
            if (!File.Exists(exe)) InstalarPrism();
            // Written every run, after InstalarPrism has created the prism folder, which
            // WriteAllText needs to exist.
            File.WriteAllText(Path.Combine(prism, "portable.txt"), "");
            ConfigurarPrism();

            Estado("Descargando el actualizador de mods...", -1);
            string bootstrap = Path.Combine(carpeta, "packwiz-installer-bootstrap.jar");
            Descargar(BootstrapUrl, bootstrap, null);

            // Both instances reuse the same bootstrap jar; the extras one gets a separate folder
            // and display name.
            if (quiereLimpio) CrearInstancia(Config.NombrePack, Config.NombrePack, Config.UrlLimpio, bootstrap);
            if (quiereExtras) CrearInstancia(Config.NombrePack + "-extras", Config.NombrePack + " (con extras)", Config.UrlExtras, bootstrap);

            // Percentages follow on from the download phase: Descargar uses 0 to 85,
            // CrearInstancia reports 90, this step 96 and success sets 100.
            Estado("Creando accesos directos...", 96);
            CrearAccesos(exe);

            BeginInvoke(new MethodInvoker(delegate
            {
                barra.Valor = 100;
                elige.Text = "¡Instalado!";
                tLimpio.Visible = tExtras.Visible = tAmbos.Visible = false;
                // With both versions installed, the instructions name the clean one, matching
                // SelectedInstance in ConfigurarPrism.
                string nombre = quiereLimpio ? Config.NombrePack : Config.NombrePack + " (con extras)";
                pasos.Text = "1.  Pulsa «Abrir " + Config.NombrePack + "». También tienes un acceso directo en el escritorio.\n\n"
                           + "2.  Elige «" + nombre + "» y pulsa «Lanzar».\n\n"
                           + "3.  La primera vez te pedirá entrar con tu cuenta de Microsoft y bajará Java, Minecraft y los mods (unos minutos).\n\n"
                           + "Desde entonces, cada vez que juegues se actualiza solo.";
                pasos.Visible = true;
                estado.Text = "";
                bInstalar.Visible = false;
                bAbrir.Visible = true;
            }));
        }
        catch (Exception e)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                // The controls are re-enabled and the button relabelled so the whole sequence can
                // be run again; steps already done are not undone.
                barra.Valor = 0;
                estado.Text = "Algo ha fallado. Comprueba tu conexión a internet y vuelve a intentarlo.";
                estado.ForeColor = Color.FromArgb(240, 120, 110);
                MessageBox.Show(this, "No se pudo instalar:\n\n" + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                bInstalar.Enabled = true;
                bInstalar.Text = "Reintentar";
                tLimpio.Enabled = tExtras.Enabled = tAmbos.Enabled = true;
            }));
        }
    }

    void InstalarPrism()
    {
        Estado("Buscando la última versión de Prism Launcher...", -1);
        string url = PrismReserva;
        try
        {
            string json = Texto(PrismApi);
            // Takes the first browser_download_url that contains Windows-MinGW-w64-Portable and
            // ends in .zip; on no match, or if the request throws, url keeps PrismReserva.
            Match m = Regex.Match(json, "\"browser_download_url\"\\s*:\\s*\"([^\"]*Windows-MinGW-w64-Portable[^\"]*\\.zip)\"");
            if (m.Success) url = m.Groups[1].Value;
        }
        catch { }

        string zip = Path.Combine(carpeta, "prism-descarga.zip");
        Descargar(url, zip, "Descargando Prism Launcher");

        Estado("Descomprimiendo Prism Launcher...", -1);
        string tmp = Path.Combine(carpeta, "prism-tmp");
        // Leftovers from an interrupted run are deleted first, because ExtractToDirectory throws
        // if a file it extracts already exists.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        ZipFile.ExtractToDirectory(zip, tmp);

        string[] exes = Directory.GetFiles(tmp, "prismlauncher.exe", SearchOption.AllDirectories);
        if (exes.Length == 0) throw new Exception("El zip de Prism Launcher no tiene prismlauncher.exe");

        // Copies the folder that holds the first prismlauncher.exe found, so any top-level folder
        // wrapping it inside the zip is dropped.
        CopiarCarpeta(Path.GetDirectoryName(exes[0]), prism);
        Directory.Delete(tmp, true);
        File.Delete(zip);
    }

    void ConfigurarPrism()
    {
        string cfg = Path.Combine(prism, "prismlauncher.cfg");
        // An existing config is never overwritten, so a reinstall keeps the memory, theme and
        // selected instance the user already has.
        if (File.Exists(cfg)) return;

        int mem = MemoriaRecomendada();
        // Selects the clean instance folder whenever it is installed, the extras folder only when
        // it is the sole choice.
        string carpetaInst = quiereLimpio ? Config.NombrePack : Config.NombrePack + "-extras";

        StringBuilder s = new StringBuilder();
        s.Append("[General]\r\n");
        s.Append("ApplicationTheme=dark\r\n");
        s.Append("IconTheme=pe_colored\r\n");
        s.Append("Language=es_ES\r\n");
        s.Append("AutomaticJavaDownload=true\r\n");
        s.Append("AutomaticJavaSwitch=true\r\n");
        s.Append("UserAskedAboutAutomaticJavaDownload=true\r\n");
        s.Append("MaxMemAlloc=" + mem + "\r\n");
        // MemoriaRecomendada returns 3072, 4096 or 6144, so this line always writes 2048.
        s.Append("MinMemAlloc=" + Math.Min(mem, 2048) + "\r\n");
        s.Append("JvmArgs=" + ArgumentosJava + "\r\n");
        s.Append("SelectedInstance=" + carpetaInst + "\r\n");
        File.WriteAllText(cfg, s.ToString(), new UTF8Encoding(false));
    }

    static int MemoriaRecomendada()
    {
        try
        {
            // Total RAM in MiB, e.g. 34359738368 bytes / 1048576 = 32768, which is at least 30000
            // and gives 6144; a machine reporting 16000 gets 4096, and anything under 15000 gets
            // 3072. Any failure falls back to 4096.
            ulong mb = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024ul * 1024ul);
            if (mb >= 30000) return 6144;
            if (mb >= 15000) return 4096;
            return 3072;
        }
        catch { return 4096; }
    }

    void CrearInstancia(string carpetaInst, string nombre, string urlPack, string bootstrap)
    {
        Estado("Preparando «" + nombre + "»...", 90);

        string instancia = Path.Combine(prism, "instances", carpetaInst);
        string mc = Path.Combine(instancia, "minecraft");
        Directory.CreateDirectory(mc);
        // Copied into each instance's minecraft folder because the pre-launch command names the
        // jar by a relative path.
        File.Copy(bootstrap, Path.Combine(mc, "packwiz-installer-bootstrap.jar"), true);

        Directory.CreateDirectory(Path.Combine(prism, "icons"));
        // The file name matches iconKey=blockworld below; it is rewritten for each instance with
        // the same content.
        using (Stream icon = Recurso("icono.png"))
        using (FileStream f = File.Create(Path.Combine(prism, "icons", "blockworld.png")))
            icon.CopyTo(f);

        // $INST_JAVA is left literal for the launcher to substitute; the pack URL follows the jar
        // as its argument.
        string preLanzar = "\"$INST_JAVA\" -jar packwiz-installer-bootstrap.jar " + urlPack;

        StringBuilder c = new StringBuilder();
        c.Append("[General]\r\n");
        c.Append("InstanceType=OneSix\r\n");
        c.Append("name=" + nombre + "\r\n");
        c.Append("iconKey=blockworld\r\n");
        c.Append("OverrideCommands=true\r\n");
        // Backslashes are doubled before quotes are escaped; in the other order the backslashes
        // added before each quote would be doubled too. The stored value becomes \"$INST_JAVA\"
        // -jar packwiz-installer-bootstrap.jar followed by the URL.
        c.Append("PreLaunchCommand=" + preLanzar.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\r\n");
        // instance.cfg is rewritten on every install, unlike mmc-pack.json below, which is created
        // only once.
        File.WriteAllText(Path.Combine(instancia, "instance.cfg"), c.ToString(), new UTF8Encoding(false));

        string mmc = Path.Combine(instancia, "mmc-pack.json");
        if (!File.Exists(mmc))
        {
            string m = "{\n"
                + "    \"components\": [\n"
                + "        { \"important\": true, \"uid\": \"net.minecraft\", \"version\": \"" + Config.Minecraft + "\" },\n"
                + "        { \"uid\": \"net.fabricmc.fabric-loader\", \"version\": \"" + Config.Fabric + "\" }\n"
                + "    ],\n"
                + "    \"formatVersion\": 1\n"
                + "}\n";
            File.WriteAllText(mmc, m, new UTF8Encoding(false));
        }
    }

    // El acceso directo apunta al .exe de Prism con un icono propio (blockworld.ico).
    void CrearAccesos(string exe)
    {
        string[] sitios = new string[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        };
        string ico = Path.Combine(carpeta, "blockworld.ico");
        using (Stream s = Recurso("icono.ico"))
        using (FileStream f = File.Create(ico))
            s.CopyTo(f);

        // Each location has its own try, so a failure on the desktop still lets the Start menu
        // shortcut be made, and neither failure aborts the install.
        foreach (string dir in sitios)
        {
            try
            {
                // WScript.Shell is created and called by late binding through InvokeMember, so no
                // COM interop reference is needed.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(shellType);
                object enlace = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(dir, Config.NombrePack + ".lnk") });
                Type tipoEnlace = enlace.GetType();
                tipoEnlace.InvokeMember("TargetPath", BindingFlags.SetProperty, null, enlace, new object[] { exe });
                tipoEnlace.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, enlace, new object[] { prism });
                // The ,0 suffix selects the first icon in the .ico file written above.
                tipoEnlace.InvokeMember("IconLocation", BindingFlags.SetProperty, null, enlace, new object[] { ico + ",0" });
                tipoEnlace.InvokeMember("Description", BindingFlags.SetProperty, null, enlace, new object[] { "Jugar a " + Config.NombrePack });
                tipoEnlace.InvokeMember("Save", BindingFlags.InvokeMethod, null, enlace, null);
            }
            catch { }
        }
    }

    void Abrir()
    {
        ProcessStartInfo p = new ProcessStartInfo(Path.Combine(prism, "prismlauncher.exe"));
        p.WorkingDirectory = prism;
        Process.Start(p);
        // The installer window closes once Prism has been launched.
        Close();
    }

    static HttpWebRequest Peticion(string url)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "Blockworld-Instalador/1.0";
        r.AllowAutoRedirect = true;
        // Sixty seconds, in milliseconds, for GetResponse.
        r.Timeout = 60000;
        return r;
    }

    static string Texto(string url)
    {
        using (WebResponse r = Peticion(url).GetResponse())
        using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }

    void Descargar(string url, string destino, string texto)
    {
        // Data goes to a .part file and is moved into place only after the stream ends, so an
        // interrupted download never leaves a complete-looking destination.
        string temporal = destino + ".part";
        using (WebResponse r = Peticion(url).GetResponse())
        using (Stream flujo = r.GetResponseStream())
        using (FileStream f = File.Create(temporal))
        {
            long total = r.ContentLength;
            long recibido = 0;
            byte[] buf = new byte[65536];
            int n;
            int ultimo = -1;
            while ((n = flujo.Read(buf, 0, buf.Length)) > 0)
            {
                f.Write(buf, 0, n);
                recibido += n;
                // Progress is reported only when a caption is given and the server sent a length;
                // the bootstrap jar passes null, and ContentLength is -1 when the length is
                // unknown.
                if (texto != null && total > 0)
                {
                    // Scaled to 0 to 85 so later steps have room on the bar, e.g. 50 MB of 100 MB
                    // gives 42 and the label shows 50 de 100 MB using whole-MiB integer division.
                    int por = (int)(recibido * 85 / total);
                    // Only a changed percentage is posted, so at most 86 BeginInvoke calls happen
                    // however many 64 KB reads there are.
                    if (por != ultimo)
                    {
                        ultimo = por;
                        Estado(texto + "...  " + (recibido / 1048576) + " de " + (total / 1048576) + " MB", por);
                    }
                }
            }
        }
        // File.Move fails if the target exists, so an older copy is removed first.
        if (File.Exists(destino)) File.Delete(destino);
        File.Move(temporal, destino);
    }

    /// <summary>
    /// Recursive copy that overwrites files of the same name and leaves extra files already in
    /// destino in place.
    /// </summary>
    static void CopiarCarpeta(string origen, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (string archivo in Directory.GetFiles(origen))
            File.Copy(archivo, Path.Combine(destino, Path.GetFileName(archivo)), true);
        foreach (string dir in Directory.GetDirectories(origen))
            CopiarCarpeta(dir, Path.Combine(destino, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Written once into prismlauncher.cfg as JvmArgs, so it applies only when that file is first
    /// created.
    /// </summary>
    const string ArgumentosJava = "-XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200"
        + " -XX:+UnlockExperimentalVMOptions -XX:+DisableExplicitGC -XX:G1NewSizePercent=30"
        + " -XX:G1MaxNewSizePercent=40 -XX:G1HeapRegionSize=8M -XX:G1ReservePercent=20"
        + " -XX:G1MixedGCCountTarget=4 -XX:InitiatingHeapOccupancyPercent=15";
}
