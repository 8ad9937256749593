/*
 * Custom-painted Windows Forms controls for the installer window, coloured from the shared Tema
 * palette. Tarjeta is a selectable card that raises Elegida on click and repaints when Marcada
 * changes. Barra shows a percentage fill or, while busy, a timer-driven sliding block. Cabecera
 * draws an icon beside Config.NombrePack, and Boton is a flat accent button. The painted controls
 * skip background erasing and clear to Tema.Panel in OnPaint themselves.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Dark palette; Fondo doubles as the text colour on Acento-filled surfaces, such as the Tarjeta
/// badge and Boton.
/// </summary>
internal static class Tema
{
    public static readonly Color Fondo      = Color.FromArgb(24, 26, 31);
    public static readonly Color Panel      = Color.FromArgb(38, 41, 48);
    public static readonly Color Borde      = Color.FromArgb(60, 64, 74);
    public static readonly Color Acento     = Color.FromArgb(92, 184, 92);
    public static readonly Color Texto      = Color.FromArgb(236, 238, 241);
    public static readonly Color TextoSuave = Color.FromArgb(150, 156, 168);
}

internal class Tarjeta : Control
{
    string titulo, desc, etiqueta;
    bool marcada;

    public event EventHandler Elegida;

    public Tarjeta(string titulo, string desc, string etiqueta)
    {
        this.titulo = titulo;
        this.desc = desc;
        this.etiqueta = etiqueta;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        Cursor = Cursors.Hand;
    }

    public bool Marcada
    {
        get { return marcada; }
        // Invalidate makes the accent border follow the value at once; unmarking the other cards
        // is left to the caller.
        set { marcada = value; Invalidate(); }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Elegida != null) Elegida(this, e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Tema.Panel);
        // The rectangle is inset by 1 and shrunk by 3 so the 3-pixel selected border stays inside
        // the client area.
        using (Pen borde = new Pen(marcada ? Tema.Acento : Tema.Borde, marcada ? 3 : 1))
            g.DrawRectangle(borde, 1, 1, Width - 3, Height - 3);

        int y = 14;
        // A non-empty tag draws a badge sized to its text at (12,12) and pushes the title from y
        // 14 to 36; the description always starts 28 below the title.
        if (etiqueta != "")
        {
            using (Font f = new Font("Segoe UI Semibold", 7f))
            {
                Rectangle r = new Rectangle(new Point(12, 12), TextRenderer.MeasureText(etiqueta, f));
                using (SolidBrush b = new SolidBrush(Tema.Acento))
                    g.FillRectangle(b, r);
                TextRenderer.DrawText(g, etiqueta, f, r, Tema.Fondo);
            }
            y = 36;
        }
        using (Font f = new Font("Segoe UI Semibold", 12f))
            TextRenderer.DrawText(g, titulo, f, new Point(10, y), Enabled ? Tema.Texto : Tema.TextoSuave);
        using (Font f = new Font("Segoe UI", 8.5f))
            TextRenderer.DrawText(g, desc, f, new Rectangle(10, y + 28, Width - 20, Height - y - 32), Tema.TextoSuave, TextFormatFlags.WordBreak);
    }
}

internal class Boton : Button
{
    public Boton(string texto)
    {
        Text = texto;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Tema.Acento;
        ForeColor = Tema.Fondo;
        Font = new Font("Segoe UI Semibold", 11f);
        Cursor = Cursors.Hand;
    }
}

internal class Barra : Control
{
    int valor, paso;
    bool ocupado;
    Timer reloj = new Timer();

    public Barra()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        reloj.Interval = 30;
        reloj.Tick += delegate
        {
            // Wrapping over Width + 120 lets the 120-wide block slide in from off the left edge
            // and out past the right: with Width 200, paso cycles 0 to 312 and the block's left
            // edge runs from -120 to 192.
            paso = (paso + 8) % (Width + 120);
            Invalidate();
        };
    }

    public int Valor
    {
        // Setting a value ends busy mode and stops the timer.
        set { valor = value; Ocupado = false; }
    }

    public bool Ocupado
    {
        set { ocupado = value; reloj.Enabled = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Tema.Panel);
        using (SolidBrush b = new SolidBrush(Tema.Acento))
        {
            // Integer fill, e.g. Width 300 and valor 45 give 135 pixels.
            if (ocupado) e.Graphics.FillRectangle(b, paso - 120, 0, 120, Height);
            else e.Graphics.FillRectangle(b, 0, 0, Width * valor / 100, Height);
        }
    }
}

internal class Cabecera : Control
{
    Image icono;

    public Cabecera(Image icono)
    {
        this.icono = icono;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Tema.Panel);
        e.Graphics.DrawImage(icono, 32, 30, 80, 80);
        using (Font f = new Font("Segoe UI Semibold", 24f))
            TextRenderer.DrawText(e.Graphics, Config.NombrePack, f, new Point(132, 48), Tema.Texto);
    }
}
