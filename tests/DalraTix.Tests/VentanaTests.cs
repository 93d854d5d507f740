/*
 * Drives the real MainForm with a FuenteDePrueba in place of an engine. Each test raises source
 * events and pumps the WinForms message loop with Procesar so the handlers and any SessionBar run.
 * It then checks the recorded calls, the focused control or the open bars. Dispose closes the
 * window and every SessionBar still open, since these are separate forms that would otherwise
 * carry over into the next test.
 */
using System.Reflection;
using Xunit;

namespace DalraTix.Tests;

/// <summary>La ventana con una fuente de prueba (bajo Xvfb).</summary>
public sealed class VentanaTests : IDisposable
{
    readonly FuenteDePrueba fuente = new();
    readonly MainForm ventana;

    public VentanaTests()
    {
        ventana = new MainForm(fuente, arrancarOculto: false);
        ventana.Show();
        Procesar();
    }

    public void Dispose()
    {
        ventana.Dispose();
        foreach (var barra in Application.OpenForms.OfType<SessionBar>().ToList()) barra.Close();
    }

    static void Procesar()
    {
        // Fifteen passes of DoEvents 20 ms apart, about 300 ms in total, give queued messages time
        // to run, as there is no signal to wait on.
        for (int i = 0; i < 15; i++) { Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>
    /// OnKeyDown is protected, so reflection calls it to simulate a key press on the control, which
    /// raises its KeyDown handlers without a real keyboard.
    /// </summary>
    static void Teclear(Control control, Keys tecla) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, new object[] { new KeyEventArgs(tecla) });

    [Fact]
    public void Minimizada_arranca_oculta_con_el_motor_andando_y_aparece_con_un_pedido()
    {
        var otra = new FuenteDePrueba();
        using var oculta = new MainForm(otra, arrancarOculto: true);
        oculta.Show();                 // lo que hace Application.Run
        Procesar();
        Assert.False(oculta.Visible);
        // Even when started hidden, the window must have started its source.
        Assert.True(otra.Iniciada);
        otra.Pedir("s2", "Mesa de Ayuda");
        Procesar();
        Assert.True(oculta.Visible);
    }

    [Fact]
    public void Enter_acepta_el_pedido()
    {
        fuente.Pedir("s1", "Mesa de Ayuda");
        Procesar();
        // After a request, focus must rest on the accept button, found by its AccessibleName, so
        // that Enter accepts.
        var aceptar = Assert.IsType<BotonPintado>(ventana.ActiveControl);
        Assert.Equal("Aceptar la conexión", aceptar.AccessibleName);
        Teclear(aceptar, Keys.Enter);
        Assert.Equal(new[] { "Aceptar s1" }, fuente.Llamadas);
    }

    [Fact]
    public void La_barra_roja_acompaña_la_sesion_y_Cortar_la_termina()
    {
        fuente.Empezar("Ana Pérez", "atendido");
        Procesar();
        var barra = Application.OpenForms.OfType<SessionBar>().Single();
        Assert.True(barra.TopMost);
        Assert.Equal(Screen.PrimaryScreen.Bounds.Width, barra.Width);   // atendida: todo el ancho
        // The bar has a single Button; clicking it must call Cortar on the source and close the
        // bar.
        barra.Controls.OfType<Button>().Single().PerformClick();
        Procesar();
        Assert.Equal(new[] { "Cortar" }, fuente.Llamadas);
        Assert.Empty(Application.OpenForms.OfType<SessionBar>());
    }

    [Fact]
    public void El_chat_no_manda_mensajes_en_blanco()
    {
        fuente.Empezar("Ana", "desatendido");
        Procesar();
        var caja = Todos(ventana).OfType<TextBox>().Single();
        // A blank message is dropped; the second one is trimmed before it is sent, and the box is
        // then emptied.
        caja.Text = "   ";
        Teclear(caja, Keys.Enter);
        caja.Text = " ¿Seguís ahí? ";
        Teclear(caja, Keys.Enter);
        Assert.Equal(new[] { "Chat ¿Seguís ahí?" }, fuente.Llamadas);
        Assert.Equal("", caja.Text);
        Assert.True(Application.OpenForms.OfType<SessionBar>().Single().Width < Screen.PrimaryScreen.Bounds.Width);   // flota
    }

    /// <summary>
    /// Walks the control tree, each control followed by its own descendants, so OfType finds
    /// controls nested at any depth.
    /// </summary>
    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(h => Todos(h).Prepend(h));
}
