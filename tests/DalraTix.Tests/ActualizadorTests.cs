/*
 * Checks that the update search returns false when the published version equals the running one,
 * and also when the published SHA-256 does not match the downloaded bytes. In the second case no
 * ".new" file next to the running executable may appear. Publicar rewrites the fixture's shared
 * publish folder on each call, so each test replaces the version.json the other one left.
 */
using System.Security.Cryptography;
using Xunit;

namespace DalraTix.Tests;

/// <summary>«Buscar actualizaciones» contra el version.json que publica el servidor sustituto.</summary>
public sealed class ActualizadorTests : IClassFixture<ServidorSustituto>
{
    readonly ServidorSustituto servidor;

    public ActualizadorTests(ServidorSustituto servidor) => this.servidor = servidor;

    void Publicar(string version, string sha256)
    {
        File.WriteAllBytes(Path.Combine(servidor.Publicar, "DalraTix.exe"), new byte[] { 1, 2, 3 });
        File.WriteAllText(Path.Combine(servidor.Publicar, "version.json"),
            $"{{\"version\": \"{version}\", \"url\": \"/DalraTix.exe\", \"sha256\": \"{sha256}\"}}");
    }

    [Fact]
    public void Con_la_misma_version_no_hay_nada_que_instalar()
    {
        // The hash is taken over the same three bytes just published, so only the equal version
        // can make Buscar return false.
        Publicar(Config.Version, Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })));
        Assert.False(Actualizador.Buscar(false).GetAwaiter().GetResult());
    }

    [Fact]
    public void Con_un_hash_que_no_coincide_no_se_reemplaza_nada()
    {
        // A version far above any real one and a hash of 64 zeros: the update looks newer, but the
        // bytes cannot match it.
        Publicar("99.0.0", new string('0', 64));
        Assert.False(Actualizador.Buscar(false).GetAwaiter().GetResult());
        Assert.False(File.Exists(Environment.ProcessPath + ".new"));
    }
}
