using Xunit;
using static DalraTix.Tests.ServidorSustituto;

namespace DalraTix.Tests;

/// <summary>El motor contra el servidor sustituto, trabajo por trabajo.</summary>
public sealed class MotorTests : IClassFixture<ServidorSustituto>, IDisposable
{
    readonly ServidorSustituto servidor;
    readonly Motor motor = new(false);
    /// <summary>
    /// Completed by the first IdCambio, so a test can read the ID obtained at startup; later calls
    /// to TrySetResult are ignored.
    /// </summary>
    readonly TaskCompletionSource<string> id = new();

    public MotorTests(ServidorSustituto servidor)
    {
        this.servidor = servidor;
        var listo = new TaskCompletionSource<bool>();
        motor.IdCambio += i => id.TrySetResult(i);
        motor.Estado += (ok, _) => { if (ok) listo.TrySetResult(ok); };   // después del ID y la cuenta
        motor.Iniciar();
        // Blocks for up to 15 seconds, so every test begins with the engine already connected and
        // greeted.
        Esperar(listo);
    }

    public void Dispose() => motor.Dispose();

    [Fact]
    public void El_ID_del_servidor_queda_listo_y_se_conserva_al_reabrir()
    {
        // The server hands out numbers from 100,000,000 to 999,999,999, always nine digits with no
        // leading zero, which is what the pattern requires.
        Assert.Matches("^[1-9][0-9]{8}$", id.Task.Result);
        var listo = new TaskCompletionSource<bool>();
        var cuenta = new TaskCompletionSource<string?>();
        using var otro = new Motor(false);
        otro.Estado += (ok, _) => { if (ok) listo.TrySetResult(ok); };
        otro.CuentaCambio += c => cuenta.TrySetResult(c);
        // Clearing both values before Load makes otro take its identity from the saved file, not
        // from memory left by the first engine.
        Config.Id = Config.Secret = "";
        Config.Load();                 // como al reabrir: la identidad guardada
        otro.Iniciar();
        Assert.True(Esperar(listo));
        // The server's id reply carries a null account, so CuentaCambio must report null.
        Assert.Null(Esperar(cuenta));
        // Any hello with a non-empty id matches, and that id must be the one the first engine
        // received rather than a fresh one.
        Assert.Contains($"\"id\":\"{id.Task.Result}\"", servidor.EsperarLinea(l => l.Contains("\"t\":\"hola\"") && !l.Contains("\"id\":\"\"")));
    }

    [Fact]
    public void Un_pedido_se_rechaza_o_se_acepta_y_empieza_la_sesion()
    {
        // Filled in order: each Pedido completes the first source not yet done, so the second
        // request lands in pedidos[1].
        var pedidos = new List<TaskCompletionSource<(string sid, string ip, string tec)>> { new(), new() };
        motor.Pedido += (sid, ip, tec, _) => pedidos.First(p => !p.Task.IsCompleted).TrySetResult((sid, ip, tec));
        var inicio = new TaskCompletionSource<(string, string)>();
        motor.SesionInicio += (tec, modo) => inicio.TrySetResult((tec, modo));

        servidor.Comando("pedido Mesa de Ayuda");
        var (sid, ip, tec) = Esperar(pedidos[0]);
        Assert.Equal("Mesa de Ayuda", tec);
        // The server sends the local address of the connection, so the IP must not be empty.
        Assert.NotEqual("", ip);
        motor.Rechazar(sid);
        // The rejection must reach the server with the same sid before the second request is made.
        servidor.EsperarLinea(l => l.Contains("\"t\":\"rechazar\"") && l.Contains(sid));

        servidor.Comando("pedido Mesa de Ayuda");
        motor.Aceptar(Esperar(pedidos[1]).sid);
        // Accepting with the matching sid makes the server answer inicio in attended mode.
        Assert.Equal(("Mesa de Ayuda", "atendido"), Esperar(inicio));
    }

    [Fact]
    public void La_sesion_termina_de_cualquier_lado_y_queda_en_el_historial()
    {
        var fines = new List<TaskCompletionSource<string>> { new(), new() };
        motor.SesionFin += m => fines.First(f => !f.Task.IsCompleted).TrySetResult(m);
        var inicio = new TaskCompletionSource<(string, string)>();
        motor.SesionInicio += (tec, modo) => inicio.TrySetResult((tec, modo));

        servidor.Comando("entrar Ana Pérez");
        Assert.Equal(("Ana Pérez", "desatendido"), Esperar(inicio));
        servidor.Comando("fin");
        Assert.Equal("cortada-por-tecnico", Esperar(fines[0]));
        // Cutting from the device makes the server reply with fin and cortada-por-equipo, the
        // second reason expected.
        motor.Cortar();
        Assert.Equal("cortada-por-equipo", Esperar(fines[1]));

        // Both the start and the end of the session must appear in the history, each line ending
        // with the given text.
        var historial = Config.LeerHistorial();
        Assert.Contains(historial, l => l.EndsWith("Conexión de Ana Pérez (desatendido)"));
        Assert.Contains(historial, l => l.EndsWith("Fin de la conexión (cortada-por-equipo)"));
    }

    [Fact]
    public void El_chat_va_y_viene()
    {
        var chat = new TaskCompletionSource<(string, string)>();
        motor.Chat += (de, texto) => chat.TrySetResult((de, texto));
        // The request sets the technician's name on the server, which the chat command then sends
        // as the sender.
        servidor.Comando("pedido Ana");
        servidor.Comando("chat ¿Me ves la pantalla?");
        Assert.Equal(("Ana", "¿Me ves la pantalla?"), Esperar(chat));
        motor.EnviarChat("Sí, todo bien");
        // An exact match of the printed line: the engine's chat message must carry only t and
        // texto, in that order.
        servidor.EsperarLinea(l => l == "< {\"t\":\"chat\",\"texto\":\"Sí, todo bien\"}");
    }

    [Fact]
    public void El_portapapeles_va_y_viene()
    {
        var clip = new TaskCompletionSource<string>();
        motor.Clip += texto => clip.TrySetResult(texto);
        servidor.Comando("clip clave-del-wifi");
        Assert.Equal("clave-del-wifi", Esperar(clip));
        motor.EnviarClip("copiado acá");
        servidor.EsperarLinea(l => l == "< {\"t\":\"clip\",\"texto\":\"copiado acá\"}");
    }

    [Fact]
    public void Un_archivo_del_tecnico_queda_en_la_carpeta_del_escritorio()
    {
        var archivo = new TaskCompletionSource<string>();
        motor.Archivo += n => archivo.TrySetResult(n);
        // Written into the test folder so the server process can read it by path and send it as
        // base64.
        var origen = Path.Combine(Entorno.Carpeta, "informe.txt");
        File.WriteAllText(origen, "datos del técnico");
        servidor.Comando("archivo " + origen);
        Assert.Equal("informe.txt", Esperar(archivo));
        // The received copy must keep its name and content inside a Recibidos DalraTix folder on
        // the desktop.
        var recibido = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Recibidos DalraTix", "informe.txt");
        Assert.Equal("datos del técnico", File.ReadAllText(recibido));
    }

    [Fact]
    public void Vincular_llega_al_servidor_y_su_rechazo_vuelve()
    {
        var resultado = new TaskCompletionSource<(bool, string)>();
        motor.VinculoResultado += (ok, texto) => resultado.TrySetResult((ok, texto));
        var cuenta = false;
        motor.CuentaCambio += _ => cuenta = true;
        // The server always rejects vincular, so the result must be false with a non-empty
        // explanation, and no account change may be raised.
        motor.Vincular("ABCD-EFGH-JKLM");
        servidor.EsperarLinea(l => l.Contains("\"codigo\":\"ABCD-EFGH-JKLM\""));
        var (ok, texto) = Esperar(resultado);
        Assert.False(ok);
        Assert.NotEqual("", texto);
        Assert.False(cuenta);
    }
}
