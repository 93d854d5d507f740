using System.Text.Json;

namespace DalraTix;

/// <summary>
/// El motor: habla con el servidor por <see cref="Connection"/>, guarda la identidad, anota el
/// historial y convierte cada mensaje en su evento y cada llamada en su mensaje.
/// </summary>
public sealed class Motor : IFuente
{
    readonly Connection conexion = new();

    public bool Desatendido { get; }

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
    // El motor es la versión que corre: solo la tubería avisa la del servicio.
    public event Action<string>? VersionMotor { add { } remove { } }

    public Motor(bool desatendido)
    {
        Desatendido = desatendido;
        conexion.HelloFactory = () => new
        {
            t = "hola", id = Config.Id, secret = Config.Secret, equipo = Config.MachineId(),
            version = Config.Version, desatendido
        };
        conexion.OnStatus += (ok, texto) => Estado?.Invoke(ok, texto);
        conexion.OnJson += Recibir;
    }

    public void Iniciar() => conexion.Start();

    void Recibir(string t, JsonElement m)
    {
        string Texto(string nombre) =>
            m.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        bool Si(string nombre) => m.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.True;

        switch (t)
        {
            case "id":
                if (Texto("id") != Config.Id || Texto("secret") != Config.Secret)
                {
                    Config.Id = Texto("id");
                    Config.Secret = Texto("secret");
                    Config.SaveIdentity();
                }
                IdCambio?.Invoke(Config.Id);
                CuentaCambio?.Invoke(Texto("cuenta") is var c && c != "" ? c : null);
                Estado?.Invoke(true, "Listo");
                break;
            case "pedido":
                Pedido?.Invoke(Texto("sid"), Texto("ip"), Texto("tecnico"), Si("auto"));
                break;
            case "inicio":
                Config.Historial($"Conexión de {Texto("tecnico")} ({Texto("modo")})");
                SesionInicio?.Invoke(Texto("tecnico"), Texto("modo"));
                break;
            case "fin":
                Config.Historial($"Fin de la conexión ({Texto("motivo")})");
                SesionFin?.Invoke(Texto("motivo"));
                break;
            case "chat":
                Chat?.Invoke(Texto("de"), Texto("texto"));
                break;
            case "clip":
                Clip?.Invoke(Texto("texto"));
                break;
            case "archivo":
                var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "Recibidos " + Config.Brand);
                var nombre = Path.GetFileName(Texto("nombre"));
                try
                {
                    Directory.CreateDirectory(carpeta);
                    File.WriteAllBytes(Path.Combine(carpeta, nombre), Convert.FromBase64String(Texto("datos")));
                }
                catch { return; }
                Archivo?.Invoke(nombre);
                break;
            case "vinculo":
                VinculoResultado?.Invoke(Si("ok"), Texto("texto"));
                if (Si("ok")) CuentaCambio?.Invoke(Texto("texto"));
                break;
        }
    }

    void Enviar(object mensaje) => _ = conexion.SendJson(mensaje);

    public void Aceptar(string sid) => Enviar(new { t = "aceptar", sid });
    public void Rechazar(string sid) => Enviar(new { t = "rechazar", sid });
    public void Cortar() => Enviar(new { t = "cortar" });
    public void EnviarChat(string texto) => Enviar(new { t = "chat", texto });
    public void EnviarClip(string texto) => Enviar(new { t = "clip", texto });
    public void Vincular(string codigo) => Enviar(new { t = "vincular", codigo });

    public void Dispose() => conexion.Dispose();
}
