using Xunit;
using static DalraTix.Tests.ServidorSustituto;

namespace DalraTix.Tests;

/// <summary>Acceso desatendido: la ventana usa el motor del equipo por la tubería.</summary>
public sealed class TuberiaTests : IClassFixture<ServidorSustituto>
{
    readonly ServidorSustituto servidor;

    public TuberiaTests(ServidorSustituto servidor) => this.servidor = servidor;

    [Fact]
    public void La_ventana_trabaja_con_el_motor_del_servicio()
    {
        // Como --sistema: el motor del equipo y su servidor de tubería.
        using var motor = new Motor(true);
        var tuberia = new ServidorTuberia(motor);
        var motorListo = new TaskCompletionSource<bool>();
        motor.Estado += (ok, _) => { if (ok) motorListo.TrySetResult(ok); };
        motor.Iniciar();
        // The serving task is discarded, so the test never waits for it to end.
        _ = tuberia.Atender();
        Assert.True(Esperar(motorListo));
        // This engine's hello must mark it as unattended.
        servidor.EsperarLinea(l => l.Contains("\"t\":\"hola\"") && l.Contains("\"desatendido\":true"));

        // La ventana llega después: recibe la versión, el ID y el estado que ya había.
        using var ventana = new FuenteTuberia();
        var version = new TaskCompletionSource<string>();
        var id = new TaskCompletionSource<string>();
        var listo = new TaskCompletionSource<bool>();
        var pedido = new TaskCompletionSource<string>();
        var inicio = new TaskCompletionSource<(string, string)>();
        ventana.VersionMotor += v => version.TrySetResult(v);
        ventana.IdCambio += i => id.TrySetResult(i);
        ventana.Estado += (ok, _) => { if (ok) listo.TrySetResult(ok); };
        ventana.Pedido += (sid, _, _, _) => pedido.TrySetResult(sid);
        ventana.SesionInicio += (tec, modo) => inicio.TrySetResult((tec, modo));
        ventana.Iniciar();
        // Checked right after Iniciar returns, so the window must already know it is talking to an
        // unattended engine.
        Assert.True(ventana.Desatendido);
        Assert.Equal(Config.Version, Esperar(version));
        // The engine runs in this same process and shares the static Config, so its ID must equal
        // Config.Id.
        Assert.Equal(Config.Id, Esperar(id));
        Assert.True(Esperar(listo));

        // The request reaches this engine because it is the last device that greeted the server.
        servidor.Comando("pedido Mesa de Ayuda");
        ventana.Aceptar(Esperar(pedido));
        Assert.Equal(("Mesa de Ayuda", "atendido"), Esperar(inicio));
        ventana.EnviarChat("hola por la tubería");
        servidor.EsperarLinea(l => l == "< {\"t\":\"chat\",\"texto\":\"hola por la tubería\"}");
    }
}
