using System.Runtime.CompilerServices;
using Xunit;

// Config y el motor son estáticos: las pruebas van de a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalraTix.Tests;

/// <summary>Antes de cualquier prueba: datos del usuario y escritorio en una carpeta temporal.</summary>
static class Entorno
{
    public static readonly string Carpeta = Path.Combine(Path.GetTempPath(), "dalratix-pruebas-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Preparar()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Carpeta, "config"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Carpeta, "Escritorio"));
    }
}
