using System.IO.Pipes;
using System.Text.Json;

namespace DalraTix;

/// <summary>
/// En --sistema: por la tubería «DalraTix» pasa a la ventana los eventos del motor y al motor las
/// llamadas de la ventana, un JSON por línea ({"e": nombre, "a": [argumentos]}). Lo primero que le
/// dice a cada ventana es la versión del servicio.
/// </summary>
public sealed class ServidorTuberia
{
    readonly IFuente motor;
    readonly object cerrojo = new();
    // La ventana que llega después necesita el último estado, ID y cuenta: se le repiten al conectar.
    readonly Dictionary<string, string> ultimos = new();
    StreamWriter? ventana;

    public ServidorTuberia(IFuente motor)
    {
        this.motor = motor;
        motor.Estado += (ok, t) => Enviar("Estado", ok, t);
        motor.IdCambio += id => Enviar("IdCambio", id);
        motor.Pedido += (sid, ip, tec, auto) => Enviar("Pedido", sid, ip, tec, auto);
        motor.SesionInicio += (tec, modo) => Enviar("SesionInicio", tec, modo);
        motor.SesionFin += motivo => Enviar("SesionFin", motivo);
        motor.CuentaCambio += cuenta => Enviar("CuentaCambio", cuenta);
        motor.VinculoResultado += (ok, t) => Enviar("VinculoResultado", ok, t);
        motor.Chat += (de, t) => Enviar("Chat", de, t);
        motor.Clip += t => Enviar("Clip", t);
        motor.Archivo += n => Enviar("Archivo", n);
    }

    void Enviar(string evento, params object?[] a)
    {
        var linea = JsonSerializer.Serialize(new { e = evento, a });
        lock (cerrojo)
        {
            if (evento is "Estado" or "IdCambio" or "CuentaCambio") ultimos[evento] = linea;
            try { ventana?.WriteLine(linea); } catch { ventana = null; }
        }
    }

    /// <summary>Atiende a una ventana por vez, para siempre.</summary>
    public async Task Atender()
    {
        while (true)
        {
            try
            {
                using var tubo = new NamedPipeServerStream(Config.NombreServicio, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await tubo.WaitForConnectionAsync();
                var escritor = new StreamWriter(tubo) { AutoFlush = true };
                lock (cerrojo)
                {
                    escritor.WriteLine(JsonSerializer.Serialize(new { e = "VersionMotor", a = new[] { Config.Version } }));
                    foreach (var linea in ultimos.Values) escritor.WriteLine(linea);
                    ventana = escritor;
                }
                using var lector = new StreamReader(tubo);
                string? llamada;
                while ((llamada = await lector.ReadLineAsync()) != null) Llamar(llamada);
            }
            catch { await Task.Delay(1000); }
            lock (cerrojo) ventana = null;
        }
    }

    void Llamar(string linea)
    {
        using var doc = JsonDocument.Parse(linea);
        var a = doc.RootElement.GetProperty("a");
        string A(int i) => a.GetArrayLength() > i ? a[i].GetString() ?? "" : "";
        switch (doc.RootElement.GetProperty("e").GetString())
        {
            case "Aceptar": motor.Aceptar(A(0)); break;
            case "Rechazar": motor.Rechazar(A(0)); break;
            case "Cortar": motor.Cortar(); break;
            case "EnviarChat": motor.EnviarChat(A(0)); break;
            case "EnviarClip": motor.EnviarClip(A(0)); break;
            case "Vincular": motor.Vincular(A(0)); break;
        }
    }
}
