using System.Drawing;
using System.Windows.Forms;

namespace DalraTix;

/// <summary>Colores y constructores de la marca (como remoto.css del sitio).</summary>
internal static class Theme
{
    public static Button MakeButton(string text, Color back, Color fore, Color hoverBack, Color hoverFore, Color? border = null)
    {
        var b = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = fore,
            Font = new Font("Segoe UI Semibold", 10f),
            Cursor = Cursors.Hand,
            Height = 38,
            UseVisualStyleBackColor = false,
        };
        // The border width is zero when no border colour is given, so the flat button draws none.
        b.FlatAppearance.BorderSize = border == null ? 0 : 1;
        if (border != null) b.FlatAppearance.BorderColor = border.Value;
        b.FlatAppearance.MouseOverBackColor = hoverBack;
        b.FlatAppearance.MouseDownBackColor = hoverBack;
        // The hover text colour is skipped on disabled buttons; the border takes the hover fill so
        // the button reads as solid.
        b.MouseEnter += (_, _) => { if (b.Enabled) { b.ForeColor = hoverFore; if (border != null) b.FlatAppearance.BorderColor = hoverBack; } };
        // Leave always restores the original colours, even when the button was disabled on enter.
        b.MouseLeave += (_, _) => { b.ForeColor = fore; if (border != null) b.FlatAppearance.BorderColor = border.Value; };
        return b;
    }

    /// <summary>Botón neutro: blanco con borde lila que al pasar queda relleno.</summary>
    public static Button Neutral(string text) =>
        MakeButton(text, Color.White, Ink, Ink, Color.White, border: Line);

    /// <summary>Botón principal: azul de marca.</summary>
    public static Button Primary(string text) =>
        MakeButton(text, Azul, Color.White, Ink, Color.White);

    /// <summary>Botón peligroso: blanco, rojo de marca.</summary>
    public static Button Danger(string text) =>
        MakeButton(text, Color.White, RojoTexto, Rojo, Color.White, border: Rojo);

    /// <summary>Icono de la app, embebido (el exe publicado solo lleva uno si se pasa por aquí).</summary>
    public static Icon AppIcon()
    {
        try
        {
            using var s = typeof(Theme).Assembly.GetManifestResourceStream("DalraTix.app.ico");
            // Falls back to the stock Windows icon when the resource is absent or unreadable.
            return s != null ? new Icon(s) : SystemIcons.Application;
        }
        catch { return SystemIcons.Application; }
    }

    /// <summary>Logotipo con transparencia; null si no se puede cargar.</summary>
    public static Image? Logo()
    {
        try
        {
            using var s = typeof(Theme).Assembly.GetManifestResourceStream("DalraTix.logo.png");
            if (s == null) return null;
            // Un Bitmap leído de un stream lo necesita abierto; la copia no depende de él.
            using var leido = new Bitmap(s);
            return new Bitmap(leido);
        }
        catch { return null; }
    }

    // Blanco de marca (no crema).
    public static readonly Color Bg = Color.White;
    public static readonly Color Bar = Color.FromArgb(250, 251, 252);
    public static readonly Color Soft = Color.FromArgb(247, 248, 250);
    public static readonly Color Line = Color.FromArgb(236, 236, 239);
    public static readonly Color Ink = Color.FromArgb(10, 14, 39);
    public static readonly Color Ink2 = Color.FromArgb(79, 85, 99);
    public static readonly Color Muted = Color.FromArgb(107, 111, 125);
    public static readonly Color Azul = Color.FromArgb(30, 22, 156);
    public static readonly Color Violeta = Color.FromArgb(107, 30, 167);
    public static readonly Color Rojo = Color.FromArgb(255, 32, 60);
    public static readonly Color RojoTexto = Color.FromArgb(212, 0, 31);
    public static readonly Color Ok = Color.FromArgb(31, 157, 85);
    public static readonly Color Aviso = Color.FromArgb(232, 163, 58);
}
