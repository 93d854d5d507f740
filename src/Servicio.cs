using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace DalraTix;

/// <summary>
/// Acceso desatendido: el servicio que mantiene vivo el motor del equipo (--sistema) y los pasos
/// que lo instalan y lo quitan (corren como administrador).
/// </summary>
public sealed class Servicio : ServiceBase
{
    const string ClaveInicio = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    volatile bool parando;
    Process? hijo;

    public Servicio() => ServiceName = Config.NombreServicio;

    /// <summary>Corre este exe con permiso de administrador y espera: true si terminó bien.</summary>
    public static bool ComoAdministrador(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args)
            {
                UseShellExecute = true, Verb = "runas"
            })!;
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch { return false; }   // permiso rechazado
    }

    /// <summary>--instalar-desatendido: copia el programa, crea y arranca el servicio, y se abre al iniciar sesión.</summary>
    public static int Instalar()
    {
        try
        {
            var carpeta = Path.GetFullPath(Config.CarpetaInstalacion);
            var exe = Path.GetFullPath(Config.ExeInstalado);
            var origen = Environment.ProcessPath!;
            Directory.CreateDirectory(carpeta);
            // Si ya corre desde la carpeta instalada, los archivos están en su lugar.
            if (!string.Equals(Path.GetFullPath(origen), exe, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(origen, exe, true);
                if (File.Exists(origen + ".config")) File.Copy(origen + ".config", exe + ".config", true);
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(origen)!))
                    if (f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f) == "config.json")
                        File.Copy(f, Path.Combine(carpeta, Path.GetFileName(f)), true);
            }
            Config.CopiarIdentidadAlEquipo();
            if (Sc($"create {Config.NombreServicio} binPath= \"\\\"{exe}\\\" --servicio\" start= auto") != 0) return 1;
            using (var k = Registry.LocalMachine.CreateSubKey(ClaveInicio))
                k.SetValue(Config.NombreServicio, $"\"{exe}\" --minimizado");
            return Sc($"start {Config.NombreServicio}");
        }
        catch { return 1; }
    }

    /// <summary>--quitar-desatendido: para y borra el servicio y el inicio automático.</summary>
    public static int Quitar()
    {
        try
        {
            Sc($"stop {Config.NombreServicio}");
            using (var k = Registry.LocalMachine.OpenSubKey(ClaveInicio, true))
                k?.DeleteValue(Config.NombreServicio, false);
            return Sc($"delete {Config.NombreServicio}");
        }
        catch { return 1; }
    }

    static int Sc(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true })!;
        p.WaitForExit();
        return p.ExitCode;
    }

    protected override void OnStart(string[] args) =>
        new Thread(Vigilar) { IsBackground = true, Name = "sistema" }.Start();

    /// <summary>Corre el motor del equipo y lo relanza: al instante si salió para actualizarse.</summary>
    void Vigilar()
    {
        // El exe de este servicio es el instalado.
        var exe = typeof(Servicio).Assembly.Location;
        while (!parando)
        {
            int salida;
            try
            {
                hijo = Process.Start(new ProcessStartInfo(exe, "--sistema") { UseShellExecute = false, CreateNoWindow = true })!;
                hijo.WaitForExit();
                salida = hijo.ExitCode;
            }
            catch { salida = -1; }
            if (!parando && salida != Actualizador.SalidaActualizar) Thread.Sleep(5000);
        }
    }

    protected override void OnStop()
    {
        parando = true;
        try { hijo?.Kill(); } catch { }
    }
}
