using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalraTix;

/// <summary>
/// Autoactualización: comprueba <ServerHttp>/version.json y, si hay versión nueva (con su sha256),
/// descarga el exe por HTTPS, verifica el hash y se sustituye: el exe actual pasa a .old y el nuevo
/// queda anclado en su ruta. El consumidor reinicia para usar la versión nueva.
/// </summary>
public static class Actualizador
{
    /// <summary>Código de salida para «reinícieme»: el servicio relanza al instante (no lo da por caído).</summary>
    public const int SalidaActualizar = 77;

    /// <summary>
    /// A single shared client reused for every check; the five-minute timeout also bounds the whole
    /// exe download, not just the version query.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Limpia el .old de la actualización anterior.</summary>
    public static void LimpiarViejo()
    {
        try { var viejo = Environment.ProcessPath + ".old"; if (File.Exists(viejo)) File.Delete(viejo); } catch { }
    }

    /// <summary>Bucle de fondo: busca al arrancar y luego cada 6 horas. En el servicio, al actualizar se sale solo.</summary>
    public static void IniciarChequeoPeriodico(bool enSistema, Action<string>? aviso = null)
    {
        LimpiarViejo();
        new Thread(() =>
        {
            // The first check is delayed so startup work finishes before a download competes with
            // it.
            Thread.Sleep(TimeSpan.FromSeconds(enSistema ? 20 : 45));
            while (true)
            {
                // Only a true result (installed) ends the loop; errors are swallowed and retried
                // six hours later.
                try { if (Buscar(enSistema, aviso).GetAwaiter().GetResult()) break; }
                catch { }
                Thread.Sleep(TimeSpan.FromHours(6));
            }
        }) { IsBackground = true, Name = "actualizador" }.Start();
    }

    /// <summary>
    /// Returns false whenever either side fails to parse, so a malformed remote version never
    /// triggers an install.
    /// </summary>
    static bool EsMasNueva(string remota) =>
        Version.TryParse(remota, out var r) && Version.TryParse(Config.Version, out var l) && r > l;

    /// <summary>True si instaló una versión nueva (y se debe reiniciar).</summary>
    public static async Task<bool> Buscar(bool enSistema, Action<string>? aviso = null)
    {
        // Equipo desatendido: el servicio manda (el cliente de usuario se cierra), así no caen dos copias a la vez.
        if (!enSistema && Config.DesatendidoInstalado()
            && string.Equals(Environment.ProcessPath, Config.ExeInstalado, StringComparison.OrdinalIgnoreCase))
            return false;
        var json = await http.GetStringAsync(Config.ServerHttp + "/version.json");
        using var doc = JsonDocument.Parse(json);
        var ver = doc.RootElement.GetProperty("version").GetString() ?? "";
        if (!EsMasNueva(ver)) return false;
        var url = doc.RootElement.GetProperty("url").GetString()!;
        var hash = (doc.RootElement.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
        // An entry with no hash is never installed, because there would be nothing to verify the
        // download against.
        if (hash == "") return false;
        // Relative URLs are resolved against the same server, so the origin check below still
        // applies to them.
        if (url.StartsWith("/")) url = Config.ServerHttp + url;
        if (!url.StartsWith(Config.ServerHttp + "/"))
            return false; // URL externa: se ignora por seguridad

        aviso?.Invoke("Descargando la versión " + ver + "…");
        var exe = Environment.ProcessPath!;
        var nuevo = exe + ".new";
        using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            using var fs = File.Create(nuevo);
            await resp.Content.CopyToAsync(fs);
        }
        string real;
        // Hashes the file as written to disk, so a truncated or altered copy is caught before it
        // replaces anything.
        using (var fs = File.OpenRead(nuevo)) real = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
        if (real != hash) { File.Delete(nuevo); return false; } // corrupta o manipulada: se descarta

        var viejo = exe + ".old";
        // A leftover .old from an earlier run would make the rename below throw, so it is removed
        // first.
        if (File.Exists(viejo)) File.Delete(viejo);
        File.Move(exe, viejo);   // Windows permite renombrar un exe en ejecución, pero no sobreescribirlo
        // Si no se puede poner el nuevo, vuelve el que corre: la ruta nunca queda sin programa.
        try { File.Move(nuevo, exe); }
        catch { File.Move(viejo, exe); throw; }
        Config.Historial("Actualizado a la versión " + ver);
        // En sistema el servicio relanza al instante con el exe nuevo; así no se eternizan dos
        // copias (un «Instalar» a la vez) y lo nuevo entra a tiempo.
        if (enSistema) Environment.Exit(SalidaActualizar);
        aviso?.Invoke("listo");
        return true;
    }

    /// <summary>Relanza el exe (que ya está actualizado) pasándole argumentos.</summary>
    public static void Reabrir(string args = "")
    {
        // A failure to relaunch is swallowed; the caller gets no signal.
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args) { UseShellExecute = false }); } catch { }
    }
}
