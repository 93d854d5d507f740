// Sustituto (stand-in) del servidor de acceso remoto de DalraTix, para probar el programa en esta
// máquina. /ws habla el protocolo del motor: da ID y clave a cada equipo nuevo, y la entrada
// estándar es la consola del técnico (un comando por línea). «vincular» se rechaza siempre: también
// hace de servidor de licencias. Con --publicar DIR sirve por GET los archivos de DIR (version.json
// y el exe) para el Actualizador.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
if (app.Configuration["publicar"] is { } publicar)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(publicar)),
        ServeUnknownFileTypes = true
    });

// Identidades dadas (id → clave), guardadas para que un equipo conserve su ID si el servidor reinicia.
var archivoIds = Path.Combine(AppContext.BaseDirectory, "identidades.json");
var ids = File.Exists(archivoIds)
    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(archivoIds))!
    : new Dictionary<string, string>();
Equipo? actual = null;   // el último equipo que saludó: a él van los comandos

app.Map("/ws", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var equipo = new Equipo(ws, ctx.Connection.LocalIpAddress?.MapToIPv4().ToString() ?? "", json);
    var buf = new byte[64 * 1024];
    var ms = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            ms.SetLength(0);
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(buf, ctx.RequestAborted);
                if (res.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buf, 0, res.Count);
            } while (!res.EndOfMessage);
            using var doc = JsonDocument.Parse(ms.ToArray());
            var m = doc.RootElement;
            Console.WriteLine("< " + JsonSerializer.Serialize(m, json));
            string Texto(string p) => m.TryGetProperty(p, out var v) ? v.ToString() : "";
            switch (Texto("t"))
            {
                case "hola":
                    string id = Texto("id"), secreto = Texto("secret");
                    lock (ids)
                        if (id == "" || !ids.TryGetValue(id, out var s) || s != secreto)
                        {
                            do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                            while (ids.ContainsKey(id));
                            secreto = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                            ids[id] = secreto;
                            File.WriteAllText(archivoIds, JsonSerializer.Serialize(ids));
                        }
                    actual = equipo;
                    await equipo.Enviar(new { t = "id", id, secret = secreto, cuenta = (string?)null });
                    break;
                case "aceptar" when Texto("sid") == equipo.Pedido:
                    equipo.Pedido = null;
                    await equipo.Enviar(new { t = "inicio", tecnico = equipo.Tecnico, modo = "atendido" });
                    break;
                case "rechazar":
                    equipo.Pedido = null;
                    break;
                case "cortar":
                    await equipo.Enviar(new { t = "fin", motivo = "cortada-por-equipo" });
                    break;
                case "vincular":
                    await equipo.Enviar(new { t = "vinculo", ok = false, texto = "la licencia no es válida" });
                    break;
            }
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    finally
    {
        if (actual == equipo) actual = null;
        Console.WriteLine("-- equipo desconectado");
    }
});

await app.StartAsync();
Console.WriteLine($"Servidor listo en {string.Join(", ", app.Urls)}. Comandos: pedido NOMBRE, entrar NOMBRE, chat TEXTO, clip TEXTO, archivo RUTA, fin");

// Consola del técnico.
_ = Task.Run(async () =>
{
    string? linea;
    while ((linea = Console.ReadLine()) != null)
    {
        var partes = linea.Trim().Split(' ', 2);
        string comando = partes[0], resto = partes.Length > 1 ? partes[1].Trim() : "";
        if (comando == "") continue;
        if (actual is not { } e) { Console.WriteLine("No hay ningún equipo conectado."); continue; }
        try
        {
            switch (comando)
            {
                case "pedido":
                    e.Tecnico = resto;
                    e.Pedido = Guid.NewGuid().ToString("N")[..12];
                    await e.Enviar(new { t = "pedido", sid = e.Pedido, ip = e.Ip, tecnico = resto, auto = false });
                    break;
                case "entrar":
                    e.Tecnico = resto;
                    await e.Enviar(new { t = "inicio", tecnico = resto, modo = "desatendido" });
                    break;
                case "chat": await e.Enviar(new { t = "chat", de = e.Tecnico, texto = resto }); break;
                case "clip": await e.Enviar(new { t = "clip", texto = resto }); break;
                case "archivo":
                    await e.Enviar(new { t = "archivo", nombre = Path.GetFileName(resto), datos = Convert.ToBase64String(File.ReadAllBytes(resto)) });
                    break;
                case "fin": await e.Enviar(new { t = "fin", motivo = "cortada-por-tecnico" }); break;
                default: Console.WriteLine("Comando desconocido: " + comando); continue;
            }
            Console.WriteLine("> " + comando);
        }
        catch (Exception ex) { Console.WriteLine("Error: " + ex.Message); }
    }
});

await app.WaitForShutdownAsync();
