/*
 * Shows the remote-assistance client window. The top half switches between a waiting view (ID
 * card, status chip and steps) and a session view (live red card and chat), and a legal footer
 * stays fixed at the bottom. Most of it is drawn by hand through Pintar callbacks scaled by the
 * DPI factor k. Engine events arrive through Ui, update fields such as conectado, cuenta,
 * pedidoSid and enSesion, and then Refrescar or Invalidate repaint the views from those fields. A
 * connection request opens a full-window overlay with a 30-second countdown and the answer goes
 * back to the engine; SessionInicio then opens the SessionBar and starts clipboard polling until
 * TerminarSesion. The options menu handles account binding, unattended access, updates and
 * elevation, and several of those paths end in SalirDeVerdad.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Timer = System.Windows.Forms.Timer;

namespace DalraTix;

/// <summary>
/// Pantalla de DalraTix: la mitad de arriba oscila entre "esperando técnico"
/// y "en asistencia"; el pie legal queda fijo abajo.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Engine behind the window: it raises the status, request, session, chat and clipboard events
    /// handled in the constructor and receives every command (Aceptar, Rechazar, Cortar, Vincular,
    /// EnviarChat, EnviarClip).
    /// </summary>
    private readonly IFuente fuente;
    /// <summary>
    /// Kept so that a restart after a newer engine version is reported reopens hidden with
    /// --minimizado, and so that SetVisibleCore skips the first show.
    /// </summary>
    private readonly bool arrancarOculto;
    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96, set once in the constructor; S multiplies every
    /// layout number by it.
    /// </summary>
    private readonly float k;
    /// <summary>
    /// licenciaIntentada makes the file-name license bind at most once per run; esperandoVinculo
    /// marks that a bind was requested from this window, so ResultadoVinculo shows its outcome.
    /// </summary>
    private bool conectado, enSesion, licenciaIntentada, esperandoVinculo;
    /// <summary>
    /// An empty cuenta means no linked account, and many texts switch on that test; an empty id
    /// shows a placeholder and disables copying.
    /// </summary>
    private string id = "", textoEstado = "Conectando…", tecnico = "",
                   modoSesion = "atendido", cuenta = "";
    /// <summary>
    /// Read once from the executable's file name at construction.
    /// </summary>
    private readonly string licenciaArchivo = LicenciaDelArchivo();
    /// <summary>
    /// Non-null while a connection request waits for an answer; it drives the overlay, the window
    /// title and the countdown in segundero, and ResponderPedido clears it first.
    /// </summary>
    private string? pedidoSid;
    private string pedidoTec = "", pedidoIp = "";
    /// <summary>
    /// Deadline for the pending request, 30 seconds after it arrived; segundero rejects the request
    /// once this passes.
    /// </summary>
    private DateTime pedidoHasta;
    /// <summary>
    /// Start time of the current session, used for the elapsed-time line on the red card.
    /// </summary>
    private DateTime inicioSesion;
    /// <summary>
    /// Chat log in display order: sender, text, whether the local user sent it (right-aligned blue
    /// bubble), and whether it is a centred system note.
    /// </summary>
    private readonly List<(string de, string texto, bool mio, bool sistema)> mensajes = new();
    /// <summary>
    /// Set when an update is ready during a session; TerminarSesion then restarts the program
    /// instead of interrupting the session.
    /// </summary>
    private bool reiniciarAlTerminar;
    /// <summary>
    /// Last clipboard text known to both sides, so polling sends only real local changes and does
    /// not echo text the engine just pasted.
    /// </summary>
    private string? lastClip;
    /// <summary>
    /// pulso runs from 0 to 1 for the pulsing dots; chatScroll is the chat's vertical offset in
    /// pixels and is clamped while painting.
    /// </summary>
    private float pulso, chatScroll;
    /// <summary>
    /// Snapshot of the window taken just before the request overlay appears, drawn dimmed behind
    /// the decision sheet.
    /// </summary>
    private Bitmap? fotoFondo;

    // Vistas
    private readonly Lienzo header, tarjeta, chip, pasos, pie, tarjetaRoja, tituloChat, chatView, cajaInput, overlay;
    /// <summary>
    /// Logo control placed inside the header next to the title.
    /// </summary>
    private readonly LogoBrillo logo;
    private readonly BotonPintado btnMas, btnCopiar, btnCortar, btnEnviar, btnRechazar, btnAceptar;
    /// <summary>
    /// The two panels share the same bounds; Refrescar shows exactly one of them depending on
    /// enSesion.
    /// </summary>
    private readonly Panel vistaEspera, vistaSesion;
    /// <summary>
    /// The only native input control; everything else is painted.
    /// </summary>
    private readonly TextBox input;

    // Sistema
    private readonly NotifyIcon tray;
    /// <summary>
    /// Animation tick for the pulsing dots: 50 ms per step.
    /// </summary>
    private readonly Timer anim = new() { Interval = 50 };
    /// <summary>
    /// Clipboard polling interval; runs only during a session.
    /// </summary>
    private readonly Timer clipTimer = new() { Interval = 800 };
    /// <summary>
    /// Once-a-second tick that refreshes the request countdown and rejects the request on timeout.
    /// </summary>
    private readonly Timer segundero = new() { Interval = 1000 };
    private readonly ContextMenuStrip menu;
    /// <summary>
    /// Red on-screen bar shown for the whole session; null when no session is active.
    /// </summary>
    private SessionBar? barra;
    /// <summary>
    /// saliendo lets OnClosing really close instead of hiding to the tray or asking for
    /// confirmation; cargado keeps OnLoad from running twice.
    /// </summary>
    private bool saliendo, cargado;

    /// <summary>
    /// Scales a 96-DPI design value to device pixels and rounds it; at 144 DPI (k = 1.5), S(420)
    /// gives 630 and S(15) gives 23.
    /// </summary>
    private int S(float v) => (int)Math.Round(v * k);

    /// <summary>La licencia va en el nombre del archivo (DalraTix-XXXX-XXXX-XXXX), no dentro.</summary>
    private static string LicenciaDelArchivo()
    {
        // Any exception, a missing process path or a name without a match gives "", which the rest
        // of the class treats as "no license in the name".
        try
        {
            var nombre = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "") ?? "";
            // Matches three groups of four characters from A–Z and 2–9 joined by hyphens; the
            // lookarounds reject a match stuck to other letters or digits. With several matches
            // the last one wins: a file named Setup-ABCD-EF23-GH45 yields ABCD-EF23-GH45.
            var m = Regex.Matches(nombre, @"(?<![A-Za-z0-9])[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}(?![A-Za-z0-9])");
            return m.Count > 0 ? m[^1].Value : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// The construction order matters: k is computed before any Bounds use S, and the event
    /// handlers are attached before Load calls fuente.Iniciar.
    /// </summary>
    public MainForm(IFuente fuente, bool arrancarOculto)
    {
        this.fuente = fuente;
        this.arrancarOculto = arrancarOculto;
        // Creating the Graphics here also creates the window handle, which SetVisibleCore and Ui
        // rely on later.
        using (var gDpi = CreateGraphics()) k = gDpi.DpiX / 96f;

        Text = $"{AppInfo.Name} · Conectando";
        Icon = Theme.AppIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;                        // vista de espera ocupa toda la ventana
        // Fixed 420×660 design: header 92, view panels 520, footer 48, which add up to the full
        // height.
        ClientSize = new Size(S(420), S(660));
        DoubleBuffered = true;

        // ---- Cabecera: logotipo + animación + "Asistencia Remota" ----
        header = new Lienzo
        {
            Bounds = new Rectangle(0, 0, S(420), S(92)),
            BackColor = Color.White
        };
        logo = new LogoBrillo(S(40));
        using (var fTit = Fuentes.F(700, 14.5f))
        using (var g = CreateGraphics())
        {
            // Only the longer word of the two-line title is measured, because the title is drawn
            // on two lines and its width is that word's width.
            int anchoTit = (int)Math.Ceiling(g.MeasureString("Asistencia", fTit).Width);
            // Tamaño óptimo sin recortes: logotipo + separación + línea + separación + texto en 2 líneas.
            int grupo = logo.Width + S(15) + 1 + S(15) + anchoTit;
            // Example at k = 1 with a 40-pixel logo and a 100-pixel title: grupo = 40 + 15 + 1 +
            // 15 + 100 = 171, so x0 = (420 − 171) / 2 = 124.
            int x0 = (S(420) - grupo) / 2;          // el grupo se centra en la ventana
            logo.Location = new Point(x0, S(26));
            int xLinea = x0 + logo.Width + S(15);

            // The closure captures xLinea from the measurement above, so the divider and the title
            // stay aligned with the logo at any DPI; the title changes when cuenta changes, and
            // CuentaCambio repaints the whole window for that.
            header.Pintar = (gg, c) =>
            {
                using (var linea = new Pen(Color.FromArgb(226, 227, 234))) gg.DrawLine(linea, xLinea, S(28), xLinea, S(64));
                // Cada servicio muestra su propio nombre: el de asistencia o el de acceso remoto.
                using var tFuente = Fuentes.F(700, 14.5f);
                Dib.Texto(gg, cuenta != "" ? "Acceso\nRemoto" : "Asistencia\nRemota", tFuente, Theme.Ink,
                    new RectangleF(xLinea + S(15), S(20), S(150), S(52)),
                    StringAlignment.Near, StringAlignment.Center, multilinea: true);
            };
        }
        header.Controls.Add(logo);

        // Botón de opciones (tres líneas) arriba a la derecha: oscuro al pasar el mouse.
        btnMas = new BotonPintado("Opciones") { Bounds = new Rectangle(S(372), S(28), S(36), S(36)) };
        // Fills a dark rounded square under the icon while the mouse is over it or it has keyboard
        // focus, and turns the icon white for contrast.
        btnMas.Pintar = (g, c) =>
        {
            var r = new RectangleF(0, 0, c.Width - 1, c.Height - 1);
            if (c.Encima || c.Focused)
            {
                using var path = Dib.Redondo(r, S(10));
                using var brocha = new SolidBrush(Theme.Ink);
                g.FillPath(brocha, path);
            }
            Dib.IconoPuntos(g, new RectangleF(S(8), S(8), S(20), S(20)),
                c.Encima || c.Focused ? Color.White : Theme.Ink2, k);
        };
        header.Controls.Add(btnMas);
        Controls.Add(header);

        // ===================== Vista de espera =====================
        vistaEspera = new Panel
        {
            Bounds = new Rectangle(0, S(92), S(420), S(520)),
            BackColor = Color.White
        };
        Controls.Add(vistaEspera);

        // ----- Tarjeta hero: tu ID -----
        tarjeta = new Lienzo { Bounds = new Rectangle(S(22), S(6), S(376), S(172)), BackColor = Color.White };
        tarjeta.Pintar = PintarTarjeta;

        // Botón para copiar el ID (blanco, cuadrado con esquinas redondeadas)
        btnCopiar = new BotonPintado("Copiar el ID") { Bounds = new Rectangle(S(316), S(20), S(38), S(38)) };
        // At rest the button is a faint translucent square over the dark ID card; on hover or
        // focus it turns solid white and the icon turns dark.
        btnCopiar.Pintar = (g, c) =>
        {
            using var path = Dib.Redondo(new RectangleF(.5f, .5f, c.Width - 1.5f, c.Height - 1.5f), S(11));
            bool s = c.Encima || c.Focused;
            using var brocha = new SolidBrush(s ? Color.White : Color.FromArgb(18, 255, 255, 255));
            g.FillPath(brocha, path);
            using var borde = new Pen(s ? Color.White : Color.FromArgb(40, 255, 255, 255));
            g.DrawPath(borde, path);
            Dib.IconoCopiar(g, new RectangleF(S(10.5f), S(10.5f), S(17), S(17)),
                s ? Theme.Ink : Color.White, k);
        };
        // The ID card itself is the parent, so the button moves with the card.
        btnCopiar.Click += (_, _) => CopiarId();
        tarjeta.Controls.Add(btnCopiar);
        vistaEspera.Controls.Add(tarjeta);

        // ----- Chip de estado -----
        chip = new Lienzo { Bounds = new Rectangle(S(22), S(198), S(376), S(46)), BackColor = Color.White };
        chip.Pintar = PintarChip;
        vistaEspera.Controls.Add(chip);

        // ----- Tarjeta de cómo seguir -----
        pasos = new Lienzo { Bounds = new Rectangle(S(22), S(264), S(376), S(240)), BackColor = Color.White };
        pasos.Pintar = PintarPasos;
        vistaEspera.Controls.Add(pasos);

        // ===================== Vista de sesión activa =====================
        vistaSesion = new Panel
        {
            Bounds = new Rectangle(0, S(92), S(420), S(520)),
            BackColor = Color.White,
            Visible = false
        };
        Controls.Add(vistaSesion);

        // ----- Tarjeta roja: estado vivo -----
        tarjetaRoja = new Lienzo { Bounds = new Rectangle(S(22), S(6), S(376), S(78)), BackColor = Color.White };
        tarjetaRoja.Pintar = PintarTarjetaRoja;

        btnCortar = new BotonPintado("Cortar la asistencia") { Bounds = new Rectangle(S(268), S(20), S(92), S(38)) };
        // Same hover rule as the other painted buttons: red text on white at rest, white on dark
        // when hovered or focused.
        btnCortar.Pintar = (g, c) =>
        {
            using var path = Dib.Redondo(new RectangleF(0, 0, c.Width - 1, c.Height - 1), S(10));
            bool s = c.Encima || c.Focused;
            using var brocha = new SolidBrush(s ? Theme.Ink : Color.White);
            g.FillPath(brocha, path);
            Dib.IconoX(g, new RectangleF(S(16), S(14), S(10), S(10)),
                s ? Color.White : Theme.RojoTexto, k);
            using var f = Fuentes.F(700, 10.5f);
            Dib.Texto(g, "Cortar", f, s ? Color.White : Theme.RojoTexto,
                new RectangleF(S(32), 0, c.Width - S(36), c.Height),
                StringAlignment.Near, StringAlignment.Center);
        };
        btnCortar.Click += (_, _) => Cortar();
        tarjetaRoja.Controls.Add(btnCortar);
        vistaSesion.Controls.Add(tarjetaRoja);

        // ----- Chat -----
        tituloChat = new Lienzo { Bounds = new Rectangle(S(22), S(98), S(376), S(22)), BackColor = Color.White };
        // The technician's first name is on the left and limited to 70% of the width; the
        // formatted ID is right-aligned across the full width, so a long name can overlap it.
        tituloChat.Pintar = (g, c) =>
        {
            using var fb = Fuentes.F(700, 8.5f);
            using var fr = Fuentes.F(400, 8.5f);
            Dib.Texto(g, $"Mensajes con {PrimerNombre(tecnico)}".ToUpperInvariant(), fb, Theme.Muted,
                new RectangleF(0, 0, c.Width * .7f, c.Height), StringAlignment.Near, StringAlignment.Center);
            Dib.Texto(g, $"ID {Config.FormatId(id)}", fr, Theme.Muted,
                new RectangleF(0, 0, c.Width, c.Height), StringAlignment.Far, StringAlignment.Center);
        };
        vistaSesion.Controls.Add(tituloChat);

        chatView = new Lienzo { Bounds = new Rectangle(S(22), S(126), S(376), S(318)), BackColor = Color.White };
        chatView.Pintar = PintarChat;
        // A positive Delta means wheel up, which moves the content toward the top by S(40); the
        // lower bound 0 is applied here, and the upper bound is applied in PintarChat, which knows
        // the content height.
        chatView.MouseWheel += (_, e) =>
        {
            chatScroll = Math.Max(0, chatScroll + (e.Delta > 0 ? -S(40) : S(40)));
            chatView.Invalidate();
        };
        vistaSesion.Controls.Add(chatView);

        // Barra para escribir: campo pastilla + botón enviar redondo
        cajaInput = new Lienzo { Bounds = new Rectangle(S(22), S(454), S(376), S(54)), BackColor = Color.White };
        // Pill-shaped field whose corner radius is half its height; the border turns Theme.Azul
        // while the text box has focus.
        cajaInput.Pintar = (g, c) =>
        {
            using var path = Dib.Redondo(new RectangleF(.5f, .5f, c.Width - 1.5f, c.Height - 1.5f), c.Height / 2f);
            using var brocha = new SolidBrush(Theme.Bar);
            g.FillPath(brocha, path);
            // The null check covers a paint that runs before input is assigned, since this lambda
            // is created before the TextBox.
            using var borde = new Pen(input != null && input.Focused ? Theme.Azul : Theme.Line);
            g.DrawPath(borde, path);
        };
        input = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Bar,
            ForeColor = Theme.Ink,
            Font = Fuentes.F(400, 11),
            Bounds = new Rectangle(S(18), S(17), S(300), S(22)),
            PlaceholderText = "Escribí un mensaje…",
            AccessibleName = "Mensaje"
        };
        // The box paints its own border, so focus changes must repaint it.
        input.GotFocus += (_, _) => cajaInput.Invalidate();
        input.LostFocus += (_, _) => cajaInput.Invalidate();
        input.KeyDown += (_, e) =>
        {
            // Suppressing the key stops Enter from reaching the single-line text box; the message
            // is sent instead.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; EnviarChat(); }
        };

        // Botón de enviar redondo: gira un poco al pasar el mouse.
        btnEnviar = new BotonPintado("Enviar mensaje") { Bounds = new Rectangle(S(328), S(6), S(42), S(42)) };
        btnEnviar.Pintar = (g, c) =>
        {
            bool s = c.Encima || c.Focused;
            using var brocha = new SolidBrush(s ? Theme.Ink : Theme.Azul);
            g.FillEllipse(brocha, 0, 0, c.Width - 1, c.Height - 1);
            // The state is saved and restored so the 12-degree tilt around the button centre
            // affects only the icon and nothing painted after it.
            var estado = g.Save();
            if (s)
            {
                g.TranslateTransform(c.Width / 2f, c.Height / 2f);
                g.RotateTransform(-12);
                g.TranslateTransform(-c.Width / 2f, -c.Height / 2f);
            }
            Dib.IconoEnviar(g, new RectangleF(S(12), S(12), S(17), S(17)), Color.White, k);
            g.Restore(estado);
        };
        btnEnviar.Click += (_, _) => EnviarChat();

        cajaInput.Controls.Add(input);
        cajaInput.Controls.Add(btnEnviar);
        vistaSesion.Controls.Add(cajaInput);

        // ===================== Pie legal (tiene que verse siempre) =====================
        pie = new Lienzo { Bounds = new Rectangle(0, S(612), S(420), S(48)), BackColor = Color.White };
        pie.Pintar = (g, c) =>
        {
            using (var linea = new Pen(Theme.Line)) g.DrawLine(linea, 0, 0, c.Width, 0);
            Dib.IconoCandado(g, new RectangleF(S(22), S(17), S(14), S(14)), Theme.Muted, k);
            using var f = Fuentes.F(400, 9);
            // Footer text has three cases in priority order: session active, linked account, and
            // otherwise a warning to share the ID only with the technician.
            string txt = enSesion ? "Podés cortar la conexión cuando quieras."
                       : cuenta != "" ? $"Vinculada a la cuenta {cuenta}."
                       : "Pasale tu ID solo a tu técnico de BRAROTRA NEXT.";
            Dib.Texto(g, txt, f, Theme.Muted, new RectangleF(S(44), 0, c.Width - S(60), c.Height),
                StringAlignment.Near, StringAlignment.Center);
        };
        Controls.Add(pie);
        // Covers the whole client area, header and footer included, and stays hidden until
        // MostrarPedido; the buttons below sit at the bottom of that sheet.
        overlay = new Lienzo
        {
            Bounds = new Rectangle(0, 0, S(420), S(660)),
            Visible = false,
            BackColor = Color.White
        };
        overlay.Pintar = PintarPedido;

        btnRechazar = new BotonPintado("Rechazar la conexión") { Bounds = new Rectangle(S(24), S(586), S(181), S(50)) };
        btnRechazar.Pintar = (g, c) =>
        {
            var r = new RectangleF(0.75f, 0.75f, c.Width - 2, c.Height - 2);
            using var path = Dib.Redondo(r, S(12));
            bool s = c.Encima || c.Focused;
            using var brocha = new SolidBrush(s ? Theme.Rojo : Color.White);
            g.FillPath(brocha, path);
            using var borde = new Pen(s ? Theme.Rojo : Theme.Line, 1.5f);
            g.DrawPath(borde, path);
            using var f = Fuentes.F(700, 11.5f);
            Dib.Texto(g, "Rechazar", f, s ? Color.White : Theme.Ink2, r,
                StringAlignment.Center, StringAlignment.Center);
        };
        // Rejecting goes through the same path as the timeout in segundero.
        btnRechazar.Click += (_, _) => ResponderPedido(false);

        btnAceptar = new BotonPintado("Aceptar la conexión") { Bounds = new Rectangle(S(215), S(586), S(181), S(50)) };
        // Position of the shine on Accept as a fraction of the button width, shared by the timer
        // and the paint lambda; -1 means idle.
        float barrido = -1f;
        var animBarrido = new Timer { Interval = 16 };
        // A step of 0.035 every 16 ms takes the sweep from -0.6 to 1.6 in about 63 ticks, roughly
        // one second, then it resets and stops.
        animBarrido.Tick += (_, _) =>
        {
            barrido += 0.035f;
            if (barrido > 1.6f) { barrido = -1f; animBarrido.Stop(); }
            btnAceptar.Invalidate();
        };
        // Each time the mouse enters, the sweep restarts from the left edge.
        btnAceptar.MouseEnter += (_, _) => { barrido = -0.6f; animBarrido.Start(); };
        // Diagonal gradient through three theme colours, with the shine drawn over it only while a
        // sweep is running.
        btnAceptar.Pintar = (g, c) =>
        {
            var r = new RectangleF(0, 0, c.Width - 1, c.Height - 1);
            using var path = Dib.Redondo(r, S(12));
            using (var brocha = new LinearGradientBrush(r, Theme.Azul, Theme.Rojo, 30))
            {
                brocha.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Theme.Azul, Theme.Violeta, Theme.Rojo },
                    Positions = new[] { 0f, 0.5f, 1f }
                };
                g.FillPath(brocha, path);
            }
            // Painting starts only after the first tick moves barrido past -0.6, and the clip
            // keeps the shine inside the rounded corners.
            if (barrido > -0.6f && barrido < 1.6f)
            {
                var estado = g.Save();
                g.SetClip(path);
                // The shine is a band 45% of the button wide starting at x; at barrido 0.5 on a
                // 181-pixel button it starts at about 90 and ends at about 172.
                float x = c.Width * barrido, ancho = c.Width * 0.45f;
                using var brillo = new LinearGradientBrush(
                    new RectangleF(x - 1, 0, ancho + 2, c.Height), Color.Transparent, Color.Transparent, 0f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(0, 255, 255, 255),
                                          Color.FromArgb(105, 255, 255, 255),
                                          Color.FromArgb(0, 255, 255, 255) },
                        Positions = new[] { 0f, 0.5f, 1f }
                    }
                };
                // A slanted parallelogram whose top edge is shifted right by 30% of the band,
                // giving a diagonal streak that fades to transparent at both sides.
                g.FillPolygon(brillo, new[] { new PointF(x + ancho * 0.3f, 0), new PointF(x + ancho, 0),
                                                new PointF(x + ancho * 0.7f, c.Height), new PointF(x, c.Height) });
                g.Restore(estado);
            }
            // Icon and label are placed from the centre, so the pair stays roughly centred at any
            // DPI.
            Dib.IconoCheck(g, new RectangleF(c.Width / 2f - S(46), c.Height / 2f - S(7), S(14), S(14)),
                Color.White, k);
            using var f = Fuentes.F(700, 11.5f);
            Dib.Texto(g, "Aceptar", f, Color.White, new RectangleF(c.Width / 2f - S(24), 0, S(90), c.Height),
                StringAlignment.Near, StringAlignment.Center);
        };
        btnAceptar.Click += (_, _) => ResponderPedido(true);

        overlay.Controls.Add(btnRechazar);
        overlay.Controls.Add(btnAceptar);
        Controls.Add(overlay);
        overlay.BringToFront();

        // ===================== Menú del botón de opciones =====================
        menu = new ContextMenuStrip
        {
            Font = Fuentes.F(500, 10),
            Renderer = new MenuBrarotra(),
            ShowImageMargin = false,
            Padding = new Padding(S(4))
        };
        // The menu is rebuilt on every click so its items match the current account, unattended
        // and admin state, and it opens below the button, aligned to its right edge.
        btnMas.Click += (_, _) =>
        {
            ArmarMenu();
            menu.Show(btnMas, new Point(btnMas.Width, btnMas.Height + S(4)), ToolStripDropDownDirection.BelowLeft);
        };

        // ---- Aviso cuando la app sigue corriendo atrás ----
        tray = new NotifyIcon { Icon = base.Icon, Text = AppInfo.Name, Visible = true };
        // Double-clicking the tray icon brings the window back after it was hidden by the close
        // button or by a hidden start.
        tray.DoubleClick += (_, _) => Mostrar();

        anim.Tick += (_, _) =>
        {
            // The step 0.025 every 50 ms gives one pulse every 2 seconds; the red card is
            // repainted only when it is visible.
            pulso = (pulso + 0.025f) % 1f;
            chip.Invalidate();
            if (enSesion) tarjetaRoja.Invalidate();
        };
        anim.Start();

        segundero.Tick += (_, _) =>
        {
            // While a request is pending, each second either rejects it after its deadline or
            // repaints the countdown.
            if (pedidoSid != null)
            {
                if (DateTime.Now >= pedidoHasta) ResponderPedido(false);
                else overlay.Invalidate();
            }
        };
        segundero.Start();

        clipTimer.Tick += (_, _) => LeerPortapapeles();

        // ---- Conexión con el motor del cliente ----
        fuente.Estado += (ok, t) => Ui(() => { conectado = ok; textoEstado = t; Refrescar(); });
        fuente.IdCambio += nid => Ui(() => { id = nid; tarjeta.Invalidate(); tray.Text = AppInfo.Name + $" · ID {Config.FormatId(nid)}"; });
        fuente.Pedido += (sid, ip, tec, auto) => Ui(() => MostrarPedido(sid, ip, tec));
        fuente.SesionInicio += (tec, modo) => Ui(() => EmpezarSesion(tec, modo));
        fuente.SesionFin += motivo => Ui(() => TerminarSesion(motivo));
        // A null account name is stored as "", the "no account" value used everywhere.
        fuente.CuentaCambio += n => Ui(() =>
        {
            cuenta = n ?? "";
            Invalidate(true);
            // With no account but a license in the file name, binding is requested once per run;
            // esperandoVinculo is set so ResultadoVinculo reports the outcome.
            if (cuenta == "" && licenciaArchivo != "" && !licenciaIntentada)
            {
                licenciaIntentada = true;
                esperandoVinculo = true;
                fuente.Vincular(licenciaArchivo);   // se vincula sola, sin que el técnico toque nada
            }
        });
        fuente.VinculoResultado += (ok, txt) => Ui(() => ResultadoVinculo(ok, txt));
        fuente.Chat += (de, txt) => Ui(() =>
        {
            Agregar(de, txt, false);
            // The balloon appears only when the window does not hold focus, so a user already
            // looking at the chat is not interrupted.
            if (!ContainsFocus) tray.ShowBalloonTip(3000, $"Mensaje de {PrimerNombre(de)}", txt, ToolTipIcon.Info);
        });
        fuente.Clip += txt => Ui(() =>
        {
            // lastClip is updated before writing, so the next poll sees the same text and does not
            // send it back; clipboard errors are ignored.
            lastClip = txt;
            try { Clipboard.SetText(txt); } catch { }
        });
        fuente.Archivo += n => Ui(() => Agregar("", $"Recibiste {n} · guardado en el escritorio, carpeta \"Recibidos {AppInfo.Name}\"", false, sistema: true));
        // Si el servidor informa una versión mayor, el instalador ya la bajó: reabrir.
        fuente.VersionMotor += v => Ui(() =>
        {
            // If either string is not a valid version, or the reported one is not newer, nothing
            // happens.
            if (Version.TryParse(v, out var nueva) && Version.TryParse(AppInfo.Version, out var actual) && nueva > actual)
            {
                // The program reopens the same way it started: hidden if it started hidden.
                Actualizador.Reabrir(arrancarOculto ? "--minimizado" : "");
                SalirDeVerdad();
            }
        });

        // The engine starts only when Load runs, which OnLoad allows once, even for a hidden
        // start.
        Load += (_, _) =>
        {
            fuente.Iniciar();
            // No periodic update check runs in unattended mode.
            if (!fuente.Desatendido) Actualizador.IniciarChequeoPeriodico(false, msg => Ui(() =>
            {
                // An update that is ready during a session only sets reiniciarAlTerminar; the
                // restart happens when the session ends.
                if (msg != "listo") return;                          // otros avisos no cambian la interfaz
                if (enSesion) reiniciarAlTerminar = true;
                else { Actualizador.Reabrir(""); SalirDeVerdad(); }
            }));
        };

        FormClosing += OnClosing;

        // Sets the initial title and chooses the waiting view before the window is first shown.
        Refrescar();
    }

    // ---------------------------------------------------------------- Tarjeta del ID

    // Al abrir "minimizado" (el inicio de Windows), no se muestra: queda el indicador
    // junto al reloj y la ventana aparece sola cuando un técnico se conecta.
    protected override void SetVisibleCore(bool value)
    {
        // Hidden start: the first show is skipped, but the handle is created anyway so that Ui's
        // BeginInvoke works while the window is not visible, and Load runs now, so that the engine
        // starts. Later Show calls go through normally. (CreateGraphics in the constructor has
        // already created the handle.)
        if (arrancarOculto && value && !cargado)
        {
            if (!IsHandleCreated) CreateHandle();
            OnLoad(EventArgs.Empty);
            value = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>Load corre una sola vez, aunque la ventana arranque oculta y se muestre después.</summary>
    protected override void OnLoad(EventArgs e)
    {
        // The hidden-start path calls OnLoad directly, and the normal first show raises it again
        // later; without this guard the Load handler, which starts the engine, would run twice.
        if (cargado) return;
        cargado = true;
        base.OnLoad(e);
    }

    /// <summary>
    /// Dark rounded card with two soft colour glows clipped to its shape, then the label, the
    /// formatted ID, a faint divider and a hint that depends on cuenta.
    /// </summary>
    private void PintarTarjeta(Graphics g, Lienzo c)
    {
        using var path = Dib.Redondo(new RectangleF(0, 0, c.Width - 1, c.Height - 1), S(22));
        using (var brocha = new SolidBrush(Theme.Ink)) g.FillPath(brocha, path);

        // Clipping to the rounded path keeps the glows, which extend past the card, inside its
        // corners; Restore removes the clip before the text is drawn.
        var estado = g.Save();
        g.SetClip(path);
        Brillo(g, new RectangleF(-c.Width * .45f, -c.Height * .6f, c.Width * 1.2f, c.Height * 1.4f),
               Color.FromArgb(140, 0x3B, 0x2B, 0xD9));
        Brillo(g, new RectangleF(c.Width * .45f, c.Height * .35f, c.Width * .95f, c.Height * 1.1f),
               Color.FromArgb(110, Theme.Rojo));
        g.Restore(estado);

        using var fTit = Fuentes.F(600, 8.5f);
        using var fVal = Fuentes.F(700, 30f);
        using var fSub = Fuentes.F(400, 10f);
        Dib.Texto(g, "T U   I D", fTit, Color.FromArgb(160, 255, 255, 255),
                  new RectangleF(S(22), S(22), S(200), S(30)), StringAlignment.Near, StringAlignment.Center);
        // Until the engine reports an ID, dots are shown in its place.
        Dib.Texto(g, id == "" ? "· · ·" : Config.FormatId(id), fVal, Color.White,
                  new RectangleF(S(18), S(56), c.Width - S(30), S(62)), StringAlignment.Near, StringAlignment.Center);
        using (var raya = new Pen(Color.FromArgb(30, 255, 255, 255)))
        {
            g.DrawLine(raya, S(22), S(124), c.Width - S(22), S(124));
        }
        Dib.Texto(g, cuenta != "" ? "Es el número de esta computadora." : "Dictale este número a tu técnico.",
                  fSub, Color.FromArgb(170, 255, 255, 255),
                  new RectangleF(S(22), S(128), c.Width - S(44), S(36)), StringAlignment.Near, StringAlignment.Center);
    }

    /// <summary>
    /// Radial glow: the path gradient goes from the given colour at the ellipse centre to the same
    /// colour with alpha 0 at its edge.
    /// </summary>
    private static void Brillo(Graphics g, RectangleF r, Color c)
    {
        using var ruta = new GraphicsPath();
        ruta.AddEllipse(r);
        using var brocha = new PathGradientBrush(ruta)
        {
            CenterColor = c,
            SurroundColors = new[] { Color.FromArgb(0, c) }
        };
        g.FillEllipse(brocha, r);
    }

    // ---------------------------------------------------------------- Chip de estado

    private void PintarChip(Graphics g, Lienzo c)
    {
        var r = new RectangleF(0, 0, c.Width - 1, c.Height - 1);
        Color fondo, texto, punto;
        string mensaje;
        // Connected gives green with a message chosen by account and unattended mode; otherwise
        // amber with the engine's own status text.
        if (conectado)
        {
            fondo = VerdeFondo; texto = Verde; punto = VerdePunto;
            mensaje = cuenta != "" ? (fuente.Desatendido ? "Lista · entrá desde donde estés"
                                                         : "Lista · entrá mientras esté abierto")
                    : fuente.Desatendido ? "Listo · acceso desatendido activo"
                    : "Listo · esperando al técnico";
        }
        else { fondo = AmbarFondo; texto = Ambar; punto = AmbarPunto; mensaje = textoEstado; }

        using var path = Dib.Redondo(r, S(12));
        using (var brocha = new SolidBrush(fondo)) g.FillPath(brocha, path);
        using var f = Fuentes.F(600, 10.5f);
        float ancho = g.MeasureString(mensaje, f).Width;
        // The dot and text are centred as one group: the group width is the text width plus S(20),
        // with the text starting S(18) after the dot.
        float x0 = (c.Width - (ancho + S(20))) / 2f;
        float cy = c.Height / 2f;
        // Puntito pulsante (más grande y aclarado)
        float p = S(9), halo = p + S(12) * pulso;
        using (var h = new SolidBrush(Color.FromArgb((int)(90 * (1 - pulso)), punto)))
            g.FillEllipse(h, x0 + p / 2 - halo / 2, cy - halo / 2, halo, halo);
        using (var brocha = new SolidBrush(punto)) g.FillEllipse(brocha, x0, cy - p / 2, p, p);
        Dib.Texto(g, mensaje, f, texto, new RectangleF(x0 + S(18), 0, ancho + S(10), c.Height),
                  StringAlignment.Near, StringAlignment.Center);
    }

    // ---------------------------------------------------------------- Cómo seguir

    private void PintarPasos(Graphics g, Lienzo c)
    {
        using var fLab = Fuentes.F(700, 8.5f);
        using var fIdx = Fuentes.F(700, 9f);
        using var fTxt = Fuentes.F(400, 10.5f);
        Dib.Texto(g, cuenta != "" ? "C Ó M O   E N T R A R" : "C Ó M O   S I G U E", fLab, Theme.Muted,
                  new RectangleF(0, 0, c.Width, S(20)), StringAlignment.Near, StringAlignment.Center);
        // Es una dirección web (para copiar y pegar), no un botón: va sin subrayado ni color de enlace.
        // El mensaje depende del servicio: si hay cuenta, la computadora "se pide" desde la página;
        // si no, la acepta el técnico de BRAROTRA NEXT.
        const string portal = "acceso-remoto.fabricante.example/cuenta";
        // Three step texts chosen first by linked account and then by unattended mode.
        string[] lineas = cuenta != "" ? new[] {
            $"Desde tu celular u otra computadora, abrí {portal}.",
            "Ingresá con tu correo y tu contraseña.",
            "Tocá Conectar en esta computadora. Mientras estés adentro, acá se ve una barra roja arriba."
        } : fuente.Desatendido ? new[] {
            "Dictale al técnico tu ID.",
            "Si estás frente a la PC, te va a aparecer un aviso: tocá Aceptar.",
            "Mientras te ayuda, vas a ver una barra roja arriba. La podés cortar cuando quieras."
        } : new[] {
            "Dictale al técnico tu ID.",
            "Te va a aparecer un aviso con su nombre: tocá Aceptar.",
            "Mientras te ayuda, vas a ver una barra roja arriba de la pantalla. La podés cortar cuando quieras."
        };
        float y = S(34);
        for (int i = 0; i < lineas.Length; i++)
        {
            using (var path = Dib.Redondo(new RectangleF(0, y, S(26), S(26)), S(8)))
            using (var brocha = new SolidBrush(Lila)) g.FillPath(brocha, path);
            Dib.Texto(g, (i + 1).ToString(), fIdx, Theme.Azul, new RectangleF(0, y, S(26), S(26)),
                      StringAlignment.Center, StringAlignment.Center);
            // Each line is measured at the same wrap width it is drawn with, so the height is
            // right for text that wraps.
            float alto = g.MeasureString(lineas[i], fTxt, c.Width - S(42)).Height;
            Dib.Texto(g, lineas[i], fTxt, Theme.Ink2, new RectangleF(S(40), y + S(2), c.Width - S(42), alto + S(4)),
                      multilinea: true);
            // Each row takes the taller of the 26-pixel number badge and the text, plus S(18)
            // spacing; text 40 pixels tall at k = 1 moves y down by 58.
            y += Math.Max(S(26), alto) + S(18);
        }
    }

    // ---------------------------------------------------------------- Sesión activa

    private void PintarTarjetaRoja(Graphics g, Lienzo c)
    {
        var r = new RectangleF(0, 0, c.Width - 1, c.Height - 1);
        using var path = Dib.Redondo(r, S(18));
        // Red diagonal gradient repainted by the anim timer so the dot pulses and the elapsed time
        // advances.
        using (var brocha = new LinearGradientBrush(r, Theme.Rojo, Color.FromArgb(200, 16, 46), 35))
            g.FillPath(brocha, path);

        // punto pulsante
        float cx = S(24), cy = c.Height / 2f, p = S(10), halo = p + S(12) * pulso;
        // Same pulse as the status chip, but white and starting at alpha 120.
        using (var h = new SolidBrush(Color.FromArgb((int)(120 * (1 - pulso)), Color.White)))
            g.FillEllipse(h, cx - halo / 2, cy - halo / 2, halo, halo);
        using (var brocha = new SolidBrush(Color.White)) g.FillEllipse(brocha, cx - p / 2, cy - p / 2, p, p);

        using var fTit = Fuentes.F(700, 12);
        using var fSub = Fuentes.F(400, 9.5f);
        var duracion = DateTime.Now - inicioSesion;
        // In unattended mode the title says the technician is connected instead of helping.
        string quien = modoSesion == "desatendido" ? $"{PrimerNombre(tecnico)} está conectado" : $"{PrimerNombre(tecnico)} te está ayudando";
        Dib.Texto(g, quien, fTit, Color.White,
                  new RectangleF(S(42), S(14), c.Width - S(150), S(26)), StringAlignment.Near, StringAlignment.Center);
        // Minutes come from TotalMinutes, truncated, so hours are not split out: 1 h 5 min 3 s
        // shows as 65:03.
        Dib.Texto(g, $"Conectado hace {(int)duracion.TotalMinutes:00}:{duracion.Seconds:00}"
                   + (modoSesion == "desatendido" ? " · desatendido" : ""), fSub, Color.FromArgb(215, 255, 255, 255),
                  new RectangleF(S(42), S(40), c.Width - S(150), S(22)), StringAlignment.Near, StringAlignment.Center);
    }

    /// <summary>
    /// Paints in two passes: the first lays out every message and adds up the content height, and
    /// the second draws them shifted by the clamped scroll offset.
    /// </summary>
    private void PintarChat(Graphics g, Lienzo c)
    {
        using var fLocal = Fuentes.F(400, 10.5f);
        using var fSist = Fuentes.F(400, 9f);
        float maxBurbuja = c.Width * .8f;
        var sizes = new List<(RectangleF r, int i)>();
        float y = S(4);
        // System notes are centred pills at most S(40) narrower than the view; other messages are
        // bubbles at most 80% of the width, with the sender's on the right.
        for (int i = 0; i < mensajes.Count; i++)
        {
            var (_, texto, mio, sistema) = mensajes[i];
            if (sistema)
            {
                var medida = g.MeasureString(texto, fSist, c.Width - S(40));
                sizes.Add((new RectangleF((c.Width - medida.Width - S(20)) / 2, y, medida.Width + S(20), medida.Height + S(8)), i));
                y += medida.Height + S(18);
                continue;
            }
            var m2 = g.MeasureString(texto, fLocal, (int)(maxBurbuja - S(26)));
            float w = m2.Width + S(26), h = m2.Height + S(20);
            sizes.Add((new RectangleF(mio ? c.Width - w - 1 : 0, y, w, h), i));
            y += h + S(10);
        }
        // The largest scroll value is the content height minus the view height, never below 0;
        // with 500 pixels of content in a 318-pixel view it is 182. Agregar sets MaxValue, and
        // this clamp turns that into the bottom.
        float alto = c.Height;
        float max = Math.Max(0, y - alto);
        if (chatScroll > max) chatScroll = max;

        // Scrolling is a translation of the whole drawing; ResetTransform below undoes it before
        // the empty-chat hint.
        g.TranslateTransform(0, -chatScroll);
        foreach (var (r, i) in sizes)
        {
            var (_, texto, mio, sistema) = mensajes[i];
            if (sistema)
            {
                using (var pastilla = Dib.Redondo(r, r.Height / 2))
                using (var brocha = new SolidBrush(Theme.Soft))
                {
                    g.FillPath(brocha, pastilla);
                    Dib.Texto(g, texto, fSist, Theme.Muted,
                              new RectangleF(r.X + S(10), r.Y + S(4), r.Width - S(20), r.Height - S(8)),
                              StringAlignment.Center, StringAlignment.Center, multilinea: true);
                }
                continue;
            }
            float a = S(16), aCola = S(4);
            using var path = new GraphicsPath();
            // Three corners use radius S(16); the bottom corner on the sender's side uses S(4),
            // forming the small tail: bottom-right for own messages, bottom-left for the others.
            float r1 = a, r2 = a, br = mio ? aCola : a, bl = mio ? a : aCola;
            path.AddArc(r.X, r.Y, r1 * 2, r1 * 2, 180, 90);
            path.AddArc(r.Right - r2 * 2, r.Y, r2 * 2, r2 * 2, 270, 90);
            path.AddArc(r.Right - br * 2, r.Bottom - br * 2, br * 2, br * 2, 0, 90);
            path.AddArc(r.X, r.Bottom - bl * 2, bl * 2, bl * 2, 90, 90);
            path.CloseFigure();
            using (var brocha = new SolidBrush(mio ? Theme.Azul : Theme.Soft)) g.FillPath(brocha, path);
            // Only incoming bubbles get a thin border, to separate the light fill from the white
            // background.
            if (!mio) using (var borde = new Pen(Color.FromArgb(240, 240, 243))) g.DrawPath(borde, path);
            Dib.Texto(g, texto, fLocal, mio ? Color.White : Theme.Ink,
                      new RectangleF(r.X + S(13), r.Y + S(10), r.Width - S(24), r.Height - S(18)),
                      multilinea: true);
        }
        g.ResetTransform();
        // With no messages, a hint is drawn at the top instead.
        if (mensajes.Count == 0)
        {
            using var f = Fuentes.F(400, 10);
            Dib.Texto(g, "Si necesitás decirle algo al técnico, escribile acá.", f, Theme.Muted,
                      new RectangleF(0, 0, c.Width, S(80)), StringAlignment.Center, StringAlignment.Center);
        }
    }

    // ---------------------------------------------------------------- Pedido de conexión

    private void PintarPedido(Graphics g, Lienzo c)
    {
        // The window snapshot from MostrarPedido is drawn full size and then dimmed by a
        // translucent layer.
        if (fotoFondo != null) g.DrawImage(fotoFondo, 0, 0, c.Width, c.Height);
        using (var difuminar = new SolidBrush(Color.FromArgb(110, Theme.Ink)))
            g.FillRectangle(difuminar, 0, 0, c.Width, c.Height);

        float top = c.Height - S(330);
        // The white sheet starts S(330) above the bottom and extends S(30) below the view, so only
        // its top corners show rounded.
        using (var hoja = Dib.Redondo(new RectangleF(0, top, c.Width, c.Height - top + S(30)), S(24)))
        using (var brocha = new SolidBrush(Color.White))
            g.FillPath(brocha, hoja);

        var icono = new RectangleF(S(24), top + S(28), S(56), S(56));
        using (var brocha = new LinearGradientBrush(icono, Theme.Azul, Theme.Rojo, 45))
            g.FillEllipse(brocha, icono);
        var pelota = RectangleF.Inflate(icono, -S(3), -S(3));
        using (var brocha = new SolidBrush(Color.White)) g.FillEllipse(brocha, pelota);
        using var fLetra = Fuentes.F(700, 15f);
        // The avatar shows the first letter of the trimmed name in upper case, or "?" when the
        // name is empty.
        Dib.Texto(g, string.IsNullOrEmpty(pedidoTec) ? "?" : pedidoTec.Trim()[..1].ToUpperInvariant(), fLetra, Theme.Azul, pelota,
                  StringAlignment.Center, StringAlignment.Center);

        using var fEtq = Fuentes.F(500, 9.5f);
        using var fNombre = Fuentes.F(700, 15);
        using var fCuerpo = Fuentes.F(400, 10.5f);
        using var fCuenta = Fuentes.F(400, 9);
        Dib.Texto(g, "Quiere conectarse a tu equipo", fEtq, Theme.Muted,
                  new RectangleF(S(94), top + S(32), c.Width - S(110), S(22)), StringAlignment.Near, StringAlignment.Center);
        Dib.Texto(g, string.IsNullOrEmpty(pedidoTec) ? "Técnico" : pedidoTec, fNombre, Theme.Ink,
                  new RectangleF(S(94), top + S(54), c.Width - S(110), S(30)), StringAlignment.Near, StringAlignment.Center);

        Dib.Texto(g, "Va a poder ver tu pantalla y usar el mouse y el teclado. Aceptá solo si vos pediste ayuda.",
                  fCuerpo, Theme.Ink2, new RectangleF(S(24), top + S(102), c.Width - S(48), S(48)), multilinea: true);

        Dib.Texto(g, $"Desde la IP {pedidoIp}", fCuenta, Theme.Muted,
                  new RectangleF(S(24), top + S(154), c.Width - S(48), S(20)), StringAlignment.Near, StringAlignment.Center);

        // Seconds left, not below 0; the countdown bar is that share of 30 seconds, the same
        // window MostrarPedido sets. With 12 seconds left the bar fills 40%.
        double restante = Math.Max(0, (pedidoHasta - DateTime.Now).TotalSeconds);
        var barra = new RectangleF(S(24), top + S(190), c.Width - S(48), S(5));
        using (var fondo = Dib.Redondo(barra, S(3))) using (var brocha = new SolidBrush(Theme.Soft)) g.FillPath(brocha, fondo);
        var parte = new RectangleF(barra.X, barra.Y, barra.Width * (float)(restante / 30.0), barra.Height);
        // A bar narrower than one pixel is skipped.
        if (parte.Width > 1)
            using (var fondo = Dib.Redondo(parte, S(3)))
            using (var brocha = new LinearGradientBrush(barra, Theme.Azul, Theme.Rojo, 0f)) g.FillPath(brocha, fondo);

        // Rounded up, so 11.2 seconds left reads as 12.
        Dib.Texto(g, $"Se rechaza solo en {(int)Math.Ceiling(restante)} segundos", fCuenta, Theme.Muted,
                  new RectangleF(S(24), top + S(202), c.Width - S(48), S(20)), StringAlignment.Near, StringAlignment.Center);
    }

    // ---------------------------------------------------------------- Estado general

    private void Refrescar()
    {
        // The title shows the most specific state: session first, then pending request, then
        // connected, then connecting.
        string estado = enSesion ? $"En asistencia con {PrimerNombre(tecnico)}"
                      : pedidoSid != null ? "Pedido de conexión"
                      : conectado ? "Listo" : "Conectando";
        Text = AppInfo.Name + $" · {estado}";
        // En espera mostramos la vista de espera; anular la sesión devuelve a esa vista.
        vistaEspera.Visible = !enSesion;
        // Exactly one of the two views is visible; the other one is still repainted below so it is
        // up to date when it appears.
        vistaSesion.Visible = enSesion;
        chip.Invalidate();
        tarjeta.Invalidate();
        pasos.Invalidate();
        pie.Invalidate();
        tituloChat.Invalidate();
        chatView.Invalidate();
    }

    /// <summary>
    /// A new request replaces any pending one and restarts the 30-second window.
    /// </summary>
    private void MostrarPedido(string sid, string ip, string tec)
    {
        pedidoSid = sid; pedidoIp = ip;
        pedidoTec = string.IsNullOrWhiteSpace(tec) ? "Técnico" : tec;
        pedidoHasta = DateTime.Now.AddSeconds(30);

        // El fondo del pedido es lo que domina la pantalla: se dibuja una captura de la
        // ventana con el difuminado encima, y la hoja con la decisión se pinta encima de eso.
        Mostrar();
        // The overlay is hidden during DrawToBitmap so the snapshot shows the normal window, and
        // the previous snapshot is disposed before it is replaced.
        fotoFondo?.Dispose();
        fotoFondo = new Bitmap(ClientSize.Width, ClientSize.Height);
        overlay.Visible = false;
        DrawToBitmap(fotoFondo, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
        overlay.Visible = true;
        overlay.BringToFront();
        overlay.Invalidate();

        // Switching TopMost on and off pulls the window above the others once without keeping it
        // on top; a sound alerts the user.
        TopMost = true; Activate(); TopMost = false;
        System.Media.SystemSounds.Exclamation.Play();
        // Accept takes keyboard focus so Enter or Space answers the request.
        btnAceptar.Focus();
        Refrescar();
    }

    /// <summary>Responde el pedido pendiente: lo acepta o lo rechaza.</summary>
    private void ResponderPedido(bool ok)
    {
        // A missing request makes this a no-op; clearing pedidoSid before calling the engine makes
        // a double click, or a timeout arriving after a click, answer only once.
        if (pedidoSid == null) return;
        string? sid = pedidoSid;
        pedidoSid = null;
        overlay.Visible = false;
        if (ok) fuente.Aceptar(sid); else fuente.Rechazar(sid);
        Refrescar();
    }

    /// <summary>
    /// Runs when the engine reports a session start; it also clears any leftover request and starts
    /// the chat from empty.
    /// </summary>
    private void EmpezarSesion(string tec, string modo)
    {
        pedidoSid = null;
        overlay.Visible = false;
        enSesion = true;
        tecnico = string.IsNullOrWhiteSpace(tec) ? "Técnico" : tec;
        modoSesion = modo;
        inicioSesion = DateTime.Now;
        mensajes.Clear();
        chatScroll = 0;
        // The opening system note depends on the mode: propio, desatendido or an accepted request,
        // followed by the local time.
        Agregar("", (modo == "propio" ? $"Se conectó {PrimerNombre(tecnico)} desde su cuenta · "
                  : modo == "desatendido" ? "Conexión desatendida · " : "Aceptaste la conexión · ")
                   + DateTime.Now.ToString("HH:mm"), false, sistema: true);

        // A leftover bar is closed first; the new bar floats unless the mode is atendido, and its
        // stop request ends the session through Cortar.
        barra?.Close();
        barra = new SessionBar();                       // barra roja globalmente visible
        barra.SetTecnico(PrimerNombre(tecnico), flotante: modo != "atendido");
        barra.StopRequested += Cortar;
        barra.Show();

        // The current clipboard is recorded first, so text copied before the session is not sent
        // when polling starts.
        try { lastClip = Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { }
        clipTimer.Start();
        tray.ShowBalloonTip(3000, AppInfo.Name, $"{PrimerNombre(tecnico)} está conectado a tu equipo.", ToolTipIcon.Info);
        Refrescar();
    }

    /// <summary>
    /// Also clears a pending request; if no session is active it only refreshes the window.
    /// </summary>
    private void TerminarSesion(string motivo)
    {
        pedidoSid = null;
        overlay.Visible = false;
        if (!enSesion) { Refrescar(); return; }
        enSesion = false;
        clipTimer.Stop();
        barra?.Close();
        barra = null;
        Refrescar();
        // A restart postponed by the update check happens only now that the session has ended.
        if (reiniciarAlTerminar) { Actualizador.Reabrir(""); SalirDeVerdad(); }
    }

    /// <summary>
    /// The engine is told first, then the window tears down its own session state without waiting
    /// for a SessionFin event.
    /// </summary>
    private void Cortar()
    {
        if (!enSesion) return;
        fuente.Cortar();
        TerminarSesion("cortada-por-equipo");
    }

    private void EnviarChat()
    {
        string txt = input.Text.Trim();
        // Blank text, or text typed outside a session, is ignored and left in the box.
        if (txt == "" || !enSesion) return;
        fuente.EnviarChat(txt);
        Agregar("Vos", txt, true);
        input.Clear();
    }

    private void Agregar(string de, string texto, bool mio, bool sistema = false)
    {
        mensajes.Add((de, texto, mio, sistema));
        // MaxValue is clamped to the real bottom in PintarChat, so each new message scrolls the
        // chat to the end.
        chatScroll = float.MaxValue;            // siempre al final
        chatView.Invalidate();
    }

    /// <summary>
    /// Polled by clipTimer; only text is synchronised.
    /// </summary>
    private void LeerPortapapeles()
    {
        if (!enSesion) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            string cur = Clipboard.GetText();
            // Only a change from the last known text is sent, so the same content is not sent
            // again every 800 ms.
            if (cur != lastClip) { lastClip = cur; fuente.EnviarClip(cur); }
        }
        catch { }
    }

    private void CopiarId()
    {
        // Without an ID there is nothing to copy; the raw ID is copied, while the balloon shows
        // the formatted one.
        if (id == "") return;
        try { Clipboard.SetText(id); } catch { }
        tray.ShowBalloonTip(1500, AppInfo.Name, $"ID copiado: {Config.FormatId(id)}", ToolTipIcon.None);
    }

    /// <summary>
    /// Returns the first piece before a space, em dash or hyphen, for example "Soporte Norte —
    /// Equipo" gives "Soporte"; blank input gives a generic label.
    /// </summary>
    private static string PrimerNombre(string t)
    {
        if (string.IsNullOrWhiteSpace(t)) return "el técnico";
        var partes = t.Split(new[] { ' ', '—', '-' }, StringSplitOptions.RemoveEmptyEntries);
        return partes.Length > 0 ? partes[0] : t;
    }

    /// <summary>
    /// Also restores a minimized window; used for tray double-clicks and incoming requests.
    /// </summary>
    private void Mostrar()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Lleva una acción desde un hilo secundario a la interfaz.</summary>
    private void Ui(Action a)
    {
        // Nothing runs after the form is disposed; if the handle cannot be created the action is
        // dropped.
        if (IsDisposed) return;
        // Si todavía no hay HWND se lo crea. BeginInvoke en vez de Invoke: un socket
        // muerto no debe dejar el hilo esperando.
        if (!IsHandleCreated)
            try { CreateHandle(); } catch { return; }
        // Errors from BeginInvoke, for example while the window is closing, are ignored, so the
        // action is lost.
        try { BeginInvoke(a); } catch { }
    }

    // ---------------------------------------------------------------- Menú de opciones

    private void ArmarMenu()
    {
        menu.Items.Clear();
        // The unattended state is read from the installation at each opening of the menu, not from
        // the engine.
        bool desatendido = Config.DesatendidoInstalado();

        // With an account, the item only shows the account name and is disabled.
        if (cuenta == "")
            menu.Items.Add("Vincular a mi cuenta…", null, (_, _) => Vincular());
        else
            menu.Items.Add("Vinculada a: " + cuenta).Enabled = false;

        if (desatendido) menu.Items.Add("Desactivar el acceso desatendido", null, (_, _) => Desactivar());
        else menu.Items.Add("Activar el acceso desatendido…", null, (_, _) => Activar());
        menu.Items.Add("Historial de accesos", null, (_, _) => VerHistorial());
        // Update checks are offered only outside unattended mode; Buscar returning true means an
        // update was prepared, and the program restarts at once.
        if (!desatendido) menu.Items.Add("Buscar actualizaciones", null, async (_, _) =>
        {
            try
            {
                if (!await Actualizador.Buscar(false))
                    MessageBox.Show(this, $"Ya tenés la última versión ({AppInfo.Version}).",
                                    AppInfo.Name);
                else { Actualizador.Reabrir(""); SalirDeVerdad(); }
            }
            catch (Exception ex)
            {
                // Errors are written to the access history and shown with their message.
                Config.Historial("Error al buscar actualizaciones: " + ex.Message);
                MessageBox.Show(this, "No se pudo actualizar el programa.\n\nDetalle: " + ex.Message,
                                AppInfo.Name);
            }
        });
        // Sin privilegios de administrador se ofrece reabrir el programa elevado.
        if (!desatendido && !EsAdmin())
            menu.Items.Add("Ejecutar como administrador", null, (_, _) => ReiniciarComoAdmin());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Acerca de DalraTix", null, (_, _) =>
            MessageBox.Show(this,
                $"{AppInfo.Name} {AppInfo.Version}\nAsistencia remota de BRAROTRA NEXT\nfabricante.example\n\nID de este equipo: {Config.FormatId(id)}\nModo: {(fuente.Desatendido ? "acceso desatendido activo" : "atendido")}",
                AppInfo.Name));
        // Tamaño táctil en todos los ítems del menú personalizado
        foreach (ToolStripItem item in menu.Items)
            item.Padding = new Padding(S(6), S(6), S(10), S(6));
    }

    /// <summary>Abre el diálogo para pegar la licencia y la manda a vincular.</summary>
    private void Vincular()
    {
        // Binding needs a server connection; without one the user is warned and no dialog opens.
        if (!conectado)
        {
            MessageBox.Show(this, "El programa todavía no se conectó al servidor. Revisá que haya internet y probá de nuevo.",
                            AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var d = new PedirCodigo();
        // A cancelled dialog or an empty code does nothing; esperandoVinculo is set only when a
        // bind request is really sent.
        if (d.ShowDialog(this) != DialogResult.OK || d.Codigo == "") return;
        esperandoVinculo = true;
        fuente.Vincular(d.Codigo);
    }

    private void ResultadoVinculo(bool ok, string txt)
    {
        // Results the window did not ask for are ignored, and the flag is cleared so each request
        // is reported once.
        if (!esperandoVinculo) return;
        esperandoVinculo = false;
        if (!ok)
        {
            MessageBox.Show(this, "No se pudo vincular: " + txt, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // On success txt is the account name; if unattended access is already installed the
        // message is only a confirmation.
        if (Config.DesatendidoInstalado())
        {
            MessageBox.Show(this, $"Listo: esta computadora quedó vinculada a la cuenta {txt}. Ya podés entrar a ella desde tu cuenta.",
                            AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var r = MessageBox.Show(this,
            $"Listo: esta computadora quedó vinculada a la cuenta {txt}.\n\n" +
            "Te recomendamos activar el ACCESO PERMANENTE: así vas a poder entrar aunque la PC se reinicie, " +
            "aunque nadie haya iniciado sesión en Windows y aunque cierres esta ventana.\n\n" +
            "Windows te va a pedir permiso de administrador. ¿Activarlo ahora?",
            AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Yes goes straight to installation, skipping Activar's own explanation prompt.
        if (r == DialogResult.Yes) Activar(true);
    }

    /// <summary>Instala el acceso desatendido (pide permiso de administrador) y reabre el programa.</summary>
    private void Activar(bool sinPreguntar = false)
    {
        // Called from the menu it first explains unattended access and asks; called after a bind
        // with sinPreguntar it skips that question.
        if (!sinPreguntar)
        {
            var r = MessageBox.Show(this,
                "El acceso desatendido deja entrar a esta PC sin que nadie tenga que aceptar: a las personas de tu cuenta de DalraTix o, si no usás una cuenta, al equipo de BRAROTRA NEXT para hacer mantenimiento.\n\n" +
                "• Solo entra quien tiene usuario, contraseña y código de seguridad.\n" +
                "• Si estás frente a la PC, igual vas a ver la barra roja y podés cortar.\n" +
                "• Lo podés desactivar cuando quieras desde este mismo menú.\n\n" +
                "Windows te va a pedir permiso de administrador. ¿Activarlo?",
                AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
        }
        // The installer runs elevated with a command-line flag; on success the installed
        // executable is started and this copy exits.
        if (Servicio.ComoAdministrador("--instalar-desatendido"))
        {
            MessageBox.Show(this, "Listo: el acceso desatendido quedó activado. El programa se va a reabrir.",
                            AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The mutex is released before the new process starts, so the new copy can take it.
            Program.ReleaseMutex();   // el que se re-ejecuta tiene que tomarlo
            try { Process.Start(new ProcessStartInfo(Config.ExeInstalado) { UseShellExecute = false }); } catch { }
            SalirDeVerdad();
        }
        else MessageBox.Show(this, "No se pudo activar (¿se canceló el permiso de administrador?).",
                             AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Asks for confirmation, runs the removal elevated and restarts; a failed or cancelled
    /// elevation leaves everything as it was without a message.
    /// </summary>
    private void Desactivar()
    {
        var r = MessageBox.Show(this,
            "¿Desactivar el acceso desatendido? Tu técnico va a necesitar que aceptes cada conexión.",
            AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        if (Servicio.ComoAdministrador("--quitar-desatendido"))
        {
            MessageBox.Show(this, "Listo: el acceso desatendido quedó desactivado. El programa se va a reabrir.",
                            AppInfo.Name);
            Program.ReleaseMutex();   // el que se re-ejecuta tiene que tomarlo
            Actualizador.Reabrir("");
            SalirDeVerdad();
        }
    }

    private void VerHistorial()
    {
        // At most 40 rows are requested; an empty result shows a no-connections message instead of
        // an empty box.
        var filas = Config.LeerHistorial(40);
        MessageBox.Show(this, filas.Length == 0 ? "Todavía no hubo conexiones a este equipo."
                                                : string.Join(Environment.NewLine, filas),
                        $"Historial de accesos — {AppInfo.Name}");
    }

    private static bool EsAdmin()
    {
        // Any failure while checking the role counts as not admin, so the menu then offers
        // elevation.
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>Vuelve a abrirse pidiendo administrador (UAC) y cierra esta copia,
    /// liberando el mutex de instancia única para que arranque la nueva.</summary>
    private void ReiniciarComoAdmin()
    {
        // During a session the user must confirm, because restarting ends the session.
        if (enSesion && MessageBox.Show(this,
            "Se va a cortar la sesión actual y el técnico tendrá que volver a conectarse. ¿Continuar?",
            AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // Process.Start with the runas verb raises the elevation prompt; if it is refused,
            // Process.Start throws and the catch below runs.
            Program.ReleaseMutex();   // ANTES de abrir la copia nueva: si no, arranca y muere al instante
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true, Verb = "runas", Arguments = "--elevated"
            });
            SalirDeVerdad();
        }
        catch
        {
            // El usuario canceló el UAC: se retoma el mutex si hace falta, para seguir igual.
            Program.TakeMutex(0);
        }
    }

    // ---------------------------------------------------------------- Cierre

    /// <summary>Cierra el programa de verdad, sin quedar junto al reloj.</summary>
    private void SalirDeVerdad()
    {
        // Setting saliendo first makes OnClosing skip hiding to the tray and the session
        // confirmation.
        saliendo = true;
        Close();
    }

    /// <summary>
    /// The close button in unattended mode only hides the window; otherwise an active session needs
    /// confirmation, and any real close cuts the session, removes the tray icon and disposes the
    /// engine.
    /// </summary>
    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Desatendido: la ✕ NO sale de la app → queda el indicador junto al reloj
        if (!saliendo && fuente.Desatendido && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            tray.ShowBalloonTip(2500, AppInfo.Name, $"{AppInfo.Name} sigue activo junto al reloj.", ToolTipIcon.None);
            return;
        }
        // Answering anything but Yes cancels the close and keeps the session running.
        if (!saliendo && enSesion && MessageBox.Show(this,
            "Hay una asistencia en curso. ¿Cerrar el programa y cortarla?",
            AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // The session is cut before the engine is disposed, so the engine is told to cut it first.
        if (enSesion) Cortar();
        // Hiding the icon explicitly stops it from staying in the notification area after the
        // process ends.
        tray.Visible = false;
        fuente.Dispose();
    }

    // Verde para el estado "listo"
    private static readonly Color Verde = Color.FromArgb(0x14, 0x6C, 0x3C);
    private static readonly Color VerdeFondo = Color.FromArgb(0xF1, 0xFA, 0xF4);
    /// <summary>
    /// The dot uses the theme's success colour, while background and text use the local greens.
    /// </summary>
    private static readonly Color VerdePunto = Theme.Ok;
    // Ámbar para "conectando"
    private static readonly Color AmbarFondo = Color.FromArgb(0xFF, 0xF7, 0xE8);
    private static readonly Color Ambar = Color.FromArgb(0x96, 0x5A, 0x00);
    /// <summary>
    /// The dot uses the theme's warning colour, while background and text use the local ambers.
    /// </summary>
    private static readonly Color AmbarPunto = Theme.Aviso;
    /// <summary>
    /// Fill of the numbered badges in PintarPasos.
    /// </summary>
    private static readonly Color Lila = Color.FromArgb(0xF3, 0xF2, 0xFC);
}
