/*
 * Fake IFuente for the window tests. Every method the window calls on it only appends a text line
 * to Llamadas, so a test can compare the exact sequence of calls. Pedir and Empezar let the test
 * raise Pedido and SesionInicio as the engine would. Iniciar marks the source as started and
 * raises Estado(true, "Listo"), so a window that starts hidden can be checked for having started
 * its source.
 */
namespace DalraTix.Tests;

/// <summary>Fuente de prueba para la ventana: anota las llamadas y dispara los eventos que se le piden.</summary>
sealed class FuenteDePrueba : IFuente
{
    public readonly List<string> Llamadas = new();
    public bool Iniciada { get; private set; }

    /// <summary>
    /// Fixed false, so the window under test always sees an attended source.
    /// </summary>
    public bool Desatendido => false;

#pragma warning disable CS0067 // la ventana se suscribe a todos; la prueba dispara los que usa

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
#pragma warning restore CS0067

    /// <summary>
    /// The IP and the last flag are fixed; only the sid and the technician come from the test.
    /// </summary>
    public void Pedir(string sid, string tecnico) => Pedido?.Invoke(sid, "10.0.0.5", tecnico, false);
    public void Empezar(string tecnico, string modo) => SesionInicio?.Invoke(tecnico, modo);

    public void Iniciar()
    {
        Iniciada = true;
        Estado?.Invoke(true, "Listo");
    }
    public void Aceptar(string sid) => Llamadas.Add("Aceptar " + sid);
    public void Rechazar(string sid) => Llamadas.Add("Rechazar " + sid);
    public void Cortar() => Llamadas.Add("Cortar");
    public void EnviarChat(string texto) => Llamadas.Add("Chat " + texto);
    public void EnviarClip(string texto) => Llamadas.Add("Clip " + texto);
    public void Vincular(string codigo) => Llamadas.Add("Vincular " + codigo);
    public void Dispose() { }
}
