namespace DalraTix;

/// <summary>
/// Lo que la ventana necesita del motor: el propio (<see cref="Motor"/>, modo atendido) o el del
/// servicio a través de la tubería (<see cref="FuenteTuberia"/>, acceso desatendido).
/// </summary>
public interface IFuente : IDisposable
{
    bool Desatendido { get; }

    event Action<bool, string>? Estado;
    event Action<string>? IdCambio;
    /// <summary>sid, ip, técnico, auto.</summary>
    event Action<string, string, string, bool>? Pedido;
    /// <summary>Técnico y modo (atendido, desatendido o propio).</summary>
    event Action<string, string>? SesionInicio;
    event Action<string>? SesionFin;
    event Action<string?>? CuentaCambio;
    event Action<bool, string>? VinculoResultado;
    /// <summary>De quién y el texto.</summary>
    event Action<string, string>? Chat;
    event Action<string>? Clip;
    event Action<string>? Archivo;
    /// <summary>Versión del motor que atiende (la del servicio, en desatendido).</summary>
    event Action<string>? VersionMotor;

    void Iniciar();
    void Aceptar(string sid);
    void Rechazar(string sid);
    void Cortar();
    void EnviarChat(string texto);
    void EnviarClip(string texto);
    void Vincular(string codigo);
}
