// Sustituto de Prism Launcher para probar el instalador: no lanza Minecraft, solo abre
// la ventana "Prism Launcher" con las instancias que encuentra en su carpeta y las
// escribe también en prismlauncher.log, junto a él.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

static class PrismLauncher
{
    [STAThread]
    static void Main()
    {
        string carpeta = AppDomain.CurrentDomain.BaseDirectory;
        string instancias = Path.Combine(carpeta, "instances");
        string cfg = Path.Combine(carpeta, "prismlauncher.cfg");
        StringBuilder s = new StringBuilder();
        if (Directory.Exists(instancias))
            foreach (string dir in Directory.GetDirectories(instancias))
                foreach (string linea in File.ReadAllLines(Path.Combine(dir, "instance.cfg")))
                    if (linea.StartsWith("name=")) s.Append("Instancia: " + linea.Substring(5) + "\n");
        if (File.Exists(cfg))
            foreach (string linea in File.ReadAllLines(cfg))
                if (linea.StartsWith("SelectedInstance=")) s.Append(linea + "\n");
        File.WriteAllText(Path.Combine(carpeta, "prismlauncher.log"), s.ToString());

        Form f = new Form();
        f.Text = "Prism Launcher";
        Label l = new Label();
        l.Text = s.ToString();
        l.Dock = DockStyle.Fill;
        f.Controls.Add(l);
        Application.Run(f);
    }
}
