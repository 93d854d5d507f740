using System.ServiceProcess;

namespace DalraTix;

/// <summary>
/// Arranque. Sin argumentos, --minimizado o --elevated: la ventana. Los demás son los pasos del
/// acceso desatendido: instalarlo, quitarlo, el servicio y el motor del equipo que este corre.
/// </summary>
public static class Program
{
    static Mutex? instancia;

    [STAThread]
    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "--instalar-desatendido": return Servicio.Instalar();
            case "--quitar-desatendido": return Servicio.Quitar();
            case "--servicio":
                ServiceBase.Run(new Servicio());
                return 0;
            case "--sistema":
                Config.ModoSistema = true;
                Config.Load();
                var motor = new Motor(true);
                var tuberia = new ServidorTuberia(motor);
                motor.Iniciar();
                Actualizador.IniciarChequeoPeriodico(true);
                tuberia.Atender().GetAwaiter().GetResult();
                return 0;
        }

        // Espera un poco: la copia que se reabre tras actualizarse arranca antes de que la vieja salga.
        if (!TakeMutex(5000)) return 0;   // ya hay una copia abierta
        Config.Load();
        IFuente fuente = Config.DesatendidoInstalado() ? new FuenteTuberia() : new Motor(false);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(fuente, arrancarOculto: args.Contains("--minimizado")));
        return 0;
    }

    /// <summary>Toma el mutex de instancia única; false si otra copia lo tiene.</summary>
    public static bool TakeMutex(int ms)
    {
        instancia ??= new Mutex(false, Config.Brand);
        try { return instancia.WaitOne(ms); }
        catch (AbandonedMutexException) { return true; }   // la copia anterior salió sin soltarlo
    }

    public static void ReleaseMutex()
    {
        try { instancia?.ReleaseMutex(); } catch { }
    }
}
