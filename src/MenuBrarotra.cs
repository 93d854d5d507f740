namespace DalraTix;

/// <summary>Dibujo del menú de opciones con los colores de la marca.</summary>
public sealed class MenuBrarotra : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brocha = new SolidBrush(Theme.Bg);
        e.Graphics.FillRectangle(brocha, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var borde = new Pen(Theme.Line);
        e.Graphics.DrawRectangle(borde, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected || !e.Item.Enabled) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = Dib.Redondo(new RectangleF(2, 1, e.Item.Width - 4, e.Item.Height - 2), 6);
        using var brocha = new SolidBrush(Theme.Soft);
        e.Graphics.FillPath(brocha, path);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Theme.Ink : Theme.Muted;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var linea = new Pen(Theme.Line);
        int y = e.Item.Height / 2;
        e.Graphics.DrawLine(linea, 4, y, e.Item.Width - 4, y);
    }
}
