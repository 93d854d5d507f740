using System.IO.Pipes;
using System.Text.Json;

namespace DalraTix;

/// <summary>
/// La fuente de la ventana con el acceso desatendido instalado: el motor es el del servicio, y
/// eventos y llamadas van por la tubería de <see cref="ServidorTuberia"/>.
/// </summary>
public sealed class FuenteTuberia : IFuente
{
    readonly CancellationTokenSource cts = new();
    readonly object cerrojo = new();
    NamedPipeClientStream? tubo;
    StreamWriter? escritor;

    public bool Desatendido => true;

    public event Action<bool, string>? Estado;
    public event Action<string>? IdCambio;
    public event Action<string, string, string, bool>? Pedido;
    public event Action<string, string>? SesionInicio;
    public event Action<string>? SesionFin;
    public event Action<string?>? CuentaCambio;
    public event Action<bool, string>? VinculoResultado;
    public event Action<string, string>? Chat;
    public event Action<string>? Clip;
    public event Action<string>? Archivo;
    public event Action<string>? VersionMotor;

    public void Iniciar() => _ = Task.Run(Bucle);

    async Task Bucle()
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                Estado?.Invoke(false, "Conectando con el servicio…");
                tubo = new NamedPipeClientStream(".", Config.NombreServicio, PipeDirection.InOut, PipeOptions.Asynchronous);
                tubo.Connect(5000);
                lock (cerrojo) escritor = new StreamWriter(tubo) { AutoFlush = true };
                var lector = new StreamReader(tubo);
                string? linea;
                while ((linea = await lector.ReadLineAsync()) != null) Recibir(linea);
            }
            catch { }
            lock (cerrojo) escritor = null;
            tubo?.Dispose();
            if (cts.IsCancellationRequested) break;
            Estado?.Invoke(false, "Sin conexión con el servicio. Reintentando…");
            try { await Task.Delay(2000, cts.Token); } catch { break; }
        }
    }

    void Recibir(string linea)
    {
        using var doc = JsonDocument.Parse(linea);
        var a = doc.RootElement.GetProperty("a");
        string A(int i) => a[i].GetString() ?? "";
        switch (doc.RootElement.GetProperty("e").GetString())
        {
            case "Estado": Estado?.Invoke(a[0].GetBoolean(), A(1)); break;
            case "IdCambio": IdCambio?.Invoke(A(0)); break;
            case "Pedido": Pedido?.Invoke(A(0), A(1), A(2), a[3].GetBoolean()); break;
            case "SesionInicio": SesionInicio?.Invoke(A(0), A(1)); break;
            case "SesionFin": SesionFin?.Invoke(A(0)); break;
            case "CuentaCambio": CuentaCambio?.Invoke(a[0].GetString()); break;
            case "VinculoResultado": VinculoResultado?.Invoke(a[0].GetBoolean(), A(1)); break;
            case "Chat": Chat?.Invoke(A(0), A(1)); break;
            case "Clip": Clip?.Invoke(A(0)); break;
            case "Archivo": Archivo?.Invoke(A(0)); break;
            case "VersionMotor": VersionMotor?.Invoke(A(0)); break;
        }
    }

    void Llamar(string metodo, params string[] a)
    {
        lock (cerrojo)
            try { escritor?.WriteLine(JsonSerializer.Serialize(new { e = metodo, a })); } catch { }
    }

    public void Aceptar(string sid) => Llamar("Aceptar", sid);
    public void Rechazar(string sid) => Llamar("Rechazar", sid);
    public void Cortar() => Llamar("Cortar");
    public void EnviarChat(string texto) => Llamar("EnviarChat", texto);
    public void EnviarClip(string texto) => Llamar("EnviarClip", texto);
    public void Vincular(string codigo) => Llamar("Vincular", codigo);

    public void Dispose()
    {
        cts.Cancel();
        tubo?.Dispose();
    }
}
