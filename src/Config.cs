using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DalraTix;

public static class Config
{
    public const string DefaultServer = "wss://remote-test.example/ws";
    /// <summary>Sin esquema: todos los lugares que lo mostraban añadían el suyo y salía duplicado.</summary>
    public const string SitioCliente = "remote-access.example/cuenta";
    public const string Brand = "DalraTix";
    public const string Version = "0.5.3";
    public const string NombreServicio = "DalraTix";

    public static string Server { get; private set; } = DefaultServer;
    /// <summary>Equipo en modo sistema: identidad y ajustes van a una carpeta del equipo, no a la del usuario.</summary>
    public static bool ModoSistema { get; set; }
    public static string ExeInstalado => Path.Combine(CarpetaInstalacion, "DalraTix.exe");
    public static string DatosUsuario { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalraTix");
    /// <summary>Identidad canónica del equipo, independiente del usuario. La del perfil solo traslada.</summary>
    public static string DatosEquipo { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalraTix");
    /// <summary>Carpeta con los datos de ESTA ejecución: el equipo, si corre en modo sistema.</summary>
    static string Datos => ModoSistema ? DatosEquipo : DatosUsuario;
    public static string CarpetaInstalacion { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalraTix");
    /// <summary>Dónde vive la clave de dispositivo (la del equipo en modo sistema).</summary>
    static string IdentityFile => Path.Combine(Datos, "identity.json");
    public static string HistorialFile => Path.Combine(Datos, "historial.log");

    public static string Id { get; set; } = "";
    public static string Secret { get; set; } = "";

    /// <summary>URL HTTP(S) del servidor, derivada de la de socket (wss→https, ws→http).</summary>
    public static string ServerHttp
    {
        get
        {
            var u = new Uri(Server);
            return (u.Scheme == "wss" ? "https://" : "http://") + u.Authority;
        }
    }

    public static void Load()
    {
        try
        {
            var f = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (File.Exists(f))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                if (doc.RootElement.TryGetProperty("server", out var s) && !string.IsNullOrWhiteSpace(s.GetString()))
                    Server = s.GetString()!.Trim();
            }
        }
        catch { }
        // The shared profile identity is tried only in system mode, and only when the machine file
        // has no usable id.
        if (!LeerIdentidad(IdentityFile) && ModoSistema)
            // Primer «Instalar para todos los usuarios» tras actualizar: heredamos las claves del que lo
            // usaba, para que el equipo no reaparezca como uno nuevo.
            LeerIdentidad(Path.Combine(DatosUsuario, "identity.json"));
    }

    static bool LeerIdentidad(string archivo)
    {
        try
        {
            if (!File.Exists(archivo)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(archivo));
            var id = doc.RootElement.GetProperty("id").GetString() ?? "";
            // A file whose id is empty counts as missing and leaves Id and Secret as they were.
            if (id == "") return false;
            Id = id;
            Secret = doc.RootElement.GetProperty("secret").GetString() ?? "";
            return true;
        }
        catch { return false; }
    }

    /// <summary>Guarda la identidad en la carpeta de esta ejecución (la del equipo en modo sistema).</summary>
    public static void SaveIdentity()
    {
        try
        {
            Directory.CreateDirectory(Datos);
            File.WriteAllText(IdentityFile, JsonSerializer.Serialize(new { id = Id, secret = Secret }));
        }
        catch { }
    }

    /// <summary>Traslada la identidad del perfil a la carpeta del equipo (no sobreescribe si ya existe).</summary>
    public static void CopiarIdentidadAlEquipo()
    {
        try
        {
            Directory.CreateDirectory(DatosEquipo);
            var de = Path.Combine(DatosUsuario, "identity.json");
            var a = Path.Combine(DatosEquipo, "identity.json");
            // Never overwrites an existing machine identity, so the first one copied stays
            // canonical.
            if (File.Exists(de) && !File.Exists(a)) File.Copy(de, a);
        }
        catch { }
    }

    /// <summary>
    /// Huella estable del equipo: el GUID que Windows fija al instalarse, recortado y con sal. No va en
    /// claro porque nos identifica ante un servidor que puede ser externo.
    /// </summary>
    public static string MachineId()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = k?.GetValue("MachineGuid") as string;
            if (string.IsNullOrEmpty(guid)) return "";
            // Salting the hash means the raw Windows GUID cannot be compared against other
            // software's hashes of it.
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes("dalratix|" + guid));
            return Convert.ToHexString(digest).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>¿El servicio está instalado? Si lo está, manda él y el cliente de usuario se cierra.</summary>
    public static bool DesatendidoInstalado()
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + NombreServicio); return k != null; }
        catch { return false; }
    }

    /// <summary>Registra un acceso en el historial de la carpeta de esta ejecución.</summary>
    public static void Historial(string texto)
    {
        try
        {
            Directory.CreateDirectory(Datos);
            // The line starts with a sortable timestamp, which LeerHistorial relies on for ordinal
            // sorting.
            File.AppendAllText(HistorialFile, $"{DateTime.Now:yyyy-MM-dd HH:mm}  {texto}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Últimos accesos, entre las dos carpetas (el perfil y el equipo), sin duplicados.</summary>
    public static string[] LeerHistorial(int max = 40)
    {
        var todas = new List<string>();
        foreach (var f in new[] { Path.Combine(DatosUsuario, "historial.log"), Path.Combine(DatosEquipo, "historial.log") })
            try { if (File.Exists(f)) todas.AddRange(File.ReadAllLines(f)); } catch { }
        // Minute precision means entries within the same minute keep only their text order.
        todas.Sort(StringComparer.Ordinal); // por fecha (empieza por ella)
        // Distinct drops lines that are identical in both files; TakeLast then Reverse gives the
        // newest first, at most max.
        return todas.Distinct().TakeLast(max).Reverse().ToArray();
    }

    /// <summary>
    /// Only nine-character ids are grouped, e.g. 123456789 becomes "123 456 789"; any other length
    /// is returned unchanged.
    /// </summary>
    public static string FormatId(string id) =>
        id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;
}
