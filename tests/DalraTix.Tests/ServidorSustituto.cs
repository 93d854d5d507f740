using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DalraTix.Tests;

/// <summary>
/// El servidor sustituto de stubs/servidor corriendo aparte, con su consola del técnico, y el
/// programa apuntado a él con un config.json como el del README.
/// </summary>
public sealed class ServidorSustituto : IDisposable
{
    readonly Process proceso;
    readonly List<string> lineas = new();
    public string Publicar { get; } = Path.Combine(Entorno.Carpeta, "publicar");

    public ServidorSustituto()
    {
        var raiz = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs", "servidor"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'))!;
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        Directory.CreateDirectory(Publicar);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), $"{{\"server\": \"ws://127.0.0.1:{puerto}/ws\"}}");
        Config.Load();

        var dll = Path.Combine(raiz, "stubs", "servidor", "bin", "Debug", "net10.0", "servidor.dll");
        proceso = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{puerto} --publicar \"{Publicar}\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        proceso.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lineas) { lineas.Add(e.Data); Monitor.PulseAll(lineas); } };
        proceso.BeginOutputReadLine();
        EsperarLinea(l => l.StartsWith("Servidor listo"));
    }

    /// <summary>Una línea en la consola del técnico.</summary>
    public void Comando(string linea)
    {
        proceso.StandardInput.WriteLine(linea);
        proceso.StandardInput.Flush();
    }

    /// <summary>Espera que el servidor imprima una línea así (cuenta también las ya impresas) y la devuelve.</summary>
    public string EsperarLinea(Func<string, bool> cumple)
    {
        var limite = DateTime.Now.AddSeconds(30);
        lock (lineas)
            while (true)
            {
                var l = lineas.FirstOrDefault(cumple);
                if (l != null) { lineas.Remove(l); return l; }
                var falta = limite - DateTime.Now;
                Assert.True(falta > TimeSpan.Zero, "El servidor no imprimió la línea esperada.");
                Monitor.Wait(lineas, falta);
            }
    }

    /// <summary>Espera el resultado de una tarea (un evento) unos segundos.</summary>
    public static T Esperar<T>(TaskCompletionSource<T> evento)
    {
        Assert.True(evento.Task.Wait(15000), "El evento no llegó.");
        return evento.Task.Result;
    }

    public void Dispose()
    {
        try { proceso.Kill(); } catch { }
        proceso.Dispose();
    }
}
