using System.Drawing.Drawing2D;

namespace DalraTix;

/// <summary>Superficie de la ventana que se pinta con <see cref="Pintar"/> (con doble búfer y suavizado) y lleva controles adentro.</summary>
public class Lienzo : Control
{
    public Action<Graphics, Lienzo>? Pintar;

    public Lienzo()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        Pintar?.Invoke(e.Graphics, this);
        base.OnPaint(e);
    }
}
