// Parte del servidor sustituto (stand-in) de stubs/servidor: un equipo conectado por /ws.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

/// <summary>Un equipo conectado por /ws.</summary>
sealed class Equipo(WebSocket ws, string ip, JsonSerializerOptions json)
{
    readonly SemaphoreSlim envio = new(1, 1);
    public string Ip => ip;
    public string Tecnico { get; set; } = "Técnico";
    public string? Pedido { get; set; }

    public async Task Enviar(object mensaje)
    {
        await envio.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(mensaje, json)), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { envio.Release(); }
    }
}
