namespace DalraTix;

/// <summary>Nombre y versión que muestra la ventana: los de Config, sin copia propia.</summary>
public static class AppInfo
{
    public static string Name => Config.Brand;
    public static string Version => Config.Version;
}
