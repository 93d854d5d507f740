using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DalraTix;

/// <summary>
/// Logotipo con un brillo blanco que lo atraviesa de derecha a izquierda, ligeramente inclinado.
/// Los cuadros se precalculan con el brillo horneado: pintar es solo copiar píxeles.
/// Mientras no toca brillar, el logo se dibuja limpio.
/// </summary>
public sealed class LogoBrillo : Control
{
    /// <summary>
    /// The whole animation is baked into frames up front, so painting never recomputes pixels.
    /// </summary>
    const int Cuadros = 60;   // 60 × 50 ms = 3 s por ciclo
    const double Cruce = 0.70; // fracción del ciclo en que el brillo cruza; el resto es limpio
    readonly Bitmap?[] frames = new Bitmap?[Cuadros];
    readonly System.Windows.Forms.Timer timer = new() { Interval = 50 }; // 20 fps
    int idx;

    public LogoBrillo(int alto)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;

        using var img = Theme.Logo();
        // With no logo the control keeps a 3:1 placeholder size and the frames stay null, so
        // nothing is painted.
        if (img == null) { Size = new Size(alto * 3, alto); return; }
        // Width scales to keep the aspect ratio; a 300×100 logo at alto 40 gives 120.
        int ancho = (int)Math.Round(img.Width * ((double)alto / img.Height));
        Size = new Size(ancho, alto);

        // Logo a tamaño de trabajo en un lienzo ARGB transparente.
        var baseImg = new Bitmap(ancho, alto, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(baseImg))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(img, 0, 0, ancho, alto);
        }

        // Máscara del logo (su alfa) y los píxeles base como matriz para los cuadros del brillo.
        var rect = new Rectangle(0, 0, ancho, alto);
        var data = baseImg.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // Uses stride, not ancho×4, because rows may be padded.
        var muestra = new byte[data.Stride * alto];
        Marshal.Copy(data.Scan0, muestra, 0, muestra.Length);
        int stride = data.Stride;
        baseImg.UnlockBits(data);

        double anchoBrillo = ancho * 0.24;        // medio ancho de la franja del brillo
        const double inclinacion = 0.18;          // tan(≈10°): se lee como un reflejo directo, no una barra en diagonal

        for (int i = 0; i < Cuadros; i++)
        {
            double fase = i / (double)Cuadros;
            // The clean frames all share the single base bitmap instead of holding copies.
            if (fase >= Cruce) { frames[i] = baseImg; continue; } // el resto del ciclo, limpio

            // Centre moves from 1.3·ancho to −0.3·ancho, so the band starts and ends fully outside
            // the logo.
            double cx = ancho * (1.3 - 1.6 * (fase / Cruce)); // centro del brillo, recorre el logo de derecha a izquierda
            var copia = (byte[])muestra.Clone();
            for (int y = 0; y < alto; y++)
            {
                for (int x = 0; x < ancho; x++)
                {
                    int o = y * stride + x * 4;
                    // Fully transparent pixels are skipped so the shine only lights the logo
                    // shape.
                    if (copia[o + 3] == 0) continue; // fuera del logo: no se toca
                    double dist = Math.Abs(x - (cx + (y - alto / 2.0) * inclinacion));
                    if (dist >= anchoBrillo) continue;
                    // Borde suave: levanta hacia blanco puro lo que ya es tinta.
                    double t = (1 - dist / anchoBrillo) * 0.95;
                    copia[o + 0] = (byte)(copia[o + 0] + (255 - copia[o + 0]) * t);
                    copia[o + 1] = (byte)(copia[o + 1] + (255 - copia[o + 1]) * t);
                    copia[o + 2] = (byte)(copia[o + 2] + (255 - copia[o + 2]) * t);
                }
            }
            var f = new Bitmap(ancho, alto, PixelFormat.Format32bppArgb);
            var dst = f.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(copia, 0, dst.Scan0, copia.Length);
            f.UnlockBits(dst);
            frames[i] = f;
        }

        // 60 frames at 50 ms make a 3 s loop, in which the shine crosses during the first 2.1 s.
        timer.Tick += (_, _) => { idx = (idx + 1) % Cuadros; Invalidate(); };
        timer.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var f = frames[idx];
        if (f != null) e.Graphics.DrawImageUnscaled(f, 0, 0); // píxel a píxel, nítido
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped first so no tick can paint a frame that has already been
            // disposed.
            timer.Dispose();
            // Varios cuadros de la parte limpia son la misma instancia: borrar por referencia.
            foreach (var f in frames.Distinct()) f?.Dispose();
        }
        base.Dispose(disposing);
    }
}
