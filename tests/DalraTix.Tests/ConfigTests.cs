/*
 * Checks that loading an identity file with an empty id leaves the id and secret already held by
 * Config unchanged. The user's identity file is saved first and, in finally, restored or deleted
 * before Config is reloaded, so later tests see the earlier state.
 */
using Xunit;

namespace DalraTix.Tests;

public sealed class ConfigTests
{
    static readonly string Identidad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DalraTix", "identity.json");

    [Fact]
    public void Una_identidad_sin_id_no_pisa_la_que_hay()
    {
        var guardada = File.Exists(Identidad) ? File.ReadAllText(Identidad) : null;
        try
        {
            Config.Id = "123456789";
            Config.Secret = "clave-buena";
            Config.SaveIdentity();
            File.WriteAllText(Identidad, "{\"id\": \"\", \"secret\": \"clave-vieja\"}");
            Config.Load();
            Assert.Equal("123456789", Config.Id);
            Assert.Equal("clave-buena", Config.Secret);
        }
        finally
        {
            if (guardada != null) File.WriteAllText(Identidad, guardada); else File.Delete(Identidad);
            // Emptied before Load because, as this test shows, Load can keep values it already
            // holds.
            Config.Id = Config.Secret = "";
            Config.Load();
        }
    }
}
