// Sustituto (stand-in) de sc.exe de Windows, para probar el acceso desatendido bajo Mono. Corre con
// Mono, así que comparte el registro de Mono con el programa: «create» escribe
// HKLM\SYSTEM\CurrentControlSet\Services\<nombre> con el binPath, «start» lo corre con mono-service
// (que corre servicios ServiceBase), «stop» lo termina y «delete» borra la clave.
using System.Diagnostics;
using Microsoft.Win32;

namespace DalraTix.Sc;

static class Program
{
    const string Servicios = @"SYSTEM\CurrentControlSet\Services\";

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Uso: sc create|start|stop|delete NOMBRE [binPath= RUTA] [start= auto]");
            return 87;
        }
        string nombre = args[1], clave = Servicios + nombre;
        string bloqueo = Path.Combine(Path.GetTempPath(), $"sc-{nombre}.lock");
        switch (args[0])
        {
            case "create":
                var binPath = Valor(args, "binPath=");
                if (binPath == null) return 87;
                using (var existe = Registry.LocalMachine.OpenSubKey(clave))
                    if (existe != null) { Console.Error.WriteLine("[SC] CreateService FAILED 1073: el servicio ya existe."); return 1073; }
                using (var k = Registry.LocalMachine.CreateSubKey(clave))
                {
                    k.SetValue("ImagePath", binPath);
                    k.SetValue("Start", Valor(args, "start=") == "auto" ? 2 : 3);
                }
                break;
            case "start":
                string? imagen;
                using (var k = Registry.LocalMachine.OpenSubKey(clave)) imagen = k?.GetValue("ImagePath") as string;
                if (imagen == null) { Console.Error.WriteLine("[SC] StartService FAILED 1060: el servicio no existe."); return 1060; }
                if (Corriendo(bloqueo) != null) { Console.Error.WriteLine("[SC] StartService FAILED 1056: ya está en marcha."); return 1056; }
                // "ruta del exe" argumentos → mono-service -l:bloqueo -n:nombre ruta argumentos
                int fin = imagen.StartsWith("\"") ? imagen.IndexOf('"', 1) : imagen.IndexOf(' ');
                string exe = fin < 0 ? imagen.Trim('"') : imagen.Substring(0, fin).Trim('"');
                string resto = fin < 0 ? "" : imagen.Substring(fin + 1);
                using (var p = Process.Start(new ProcessStartInfo("mono-service", $"-l:{bloqueo} -n:{nombre} \"{exe}\" {resto}") { UseShellExecute = false })!)
                    p.WaitForExit();
                break;
            case "stop":
                var servicio = Corriendo(bloqueo);
                if (servicio == null) { Console.Error.WriteLine("[SC] ControlService FAILED 1062: el servicio no está en marcha."); return 1062; }
                // SIGTERM: mono-service llama a OnStop antes de salir.
                using (var kill = Process.Start("kill", servicio.Id.ToString())) kill.WaitForExit();
                servicio.WaitForExit(15000);
                File.Delete(bloqueo);
                break;
            case "delete":
                using (var existe = Registry.LocalMachine.OpenSubKey(clave))
                    if (existe == null) { Console.Error.WriteLine("[SC] DeleteService FAILED 1060: el servicio no existe."); return 1060; }
                Registry.LocalMachine.DeleteSubKeyTree(clave);
                break;
            default:
                Console.Error.WriteLine("Comando desconocido: " + args[0]);
                return 87;
        }
        Console.WriteLine($"[SC] {args[0]} {nombre}: SUCCESS");
        return 0;
    }

    /// <summary>El valor que sigue a «opción=» (sc los escribe separados: binPath= RUTA).</summary>
    static string? Valor(string[] args, string opcion)
    {
        int i = Array.FindIndex(args, a => a.Equals(opcion, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>El proceso de mono-service del servicio, si sigue vivo.</summary>
    static Process? Corriendo(string bloqueo)
    {
        try { return File.Exists(bloqueo) ? Process.GetProcessById(int.Parse(File.ReadAllText(bloqueo).Trim())) : null; }
        catch { return null; }
    }
}
