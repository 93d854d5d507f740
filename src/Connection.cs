/*
 * Keeps one WebSocket link to Config.Server alive. Start runs Loop in the background: it connects
 * with a 15 s timeout, sends HelloFactory's object as JSON, then reads messages until the socket
 * closes or fails, and retries after a growing delay. Text messages whose JSON has a "t" property
 * go to OnJson, and binary messages go to OnBinary. Sends from any thread pass through one lock,
 * and Dispose cancels the shared token to stop everything.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace DalraTix;

public sealed class Connection : IDisposable
{
    ClientWebSocket? ws;
    readonly SemaphoreSlim sendLock = new(1, 1);
    readonly CancellationTokenSource cts = new();
    public Func<object>? HelloFactory;
    public event Action<string, JsonElement>? OnJson;
    public event Action<byte[], int>? OnBinary;
    public event Action<bool, string>? OnStatus;

    public void Start() => _ = Task.Run(Loop);

    async Task Loop()
    {
        // The retry wait doubles after each failure, up to 15 s: 2000, 4000, 8000, 15000, 15000…
        int delay = 2000;
        while (!cts.IsCancellationRequested)
        {
            try
            {
                OnStatus?.Invoke(false, "Conectando…");
                // El socket anterior (cerrado o caído) se libera antes de reemplazarlo.
                ws?.Dispose();
                ws = new ClientWebSocket();
                // Sin keepalive, una caída silenciosa de la red deja el socket colgado para siempre
                // y la ventana se queda «Sin conexión» hasta reiniciar.
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                using (var t = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    t.CancelAfter(15000);
                    await ws.ConnectAsync(new Uri(Config.Server), t.Token);
                }
                // The delay resets only after a successful connect, so a later drop retries after
                // 2 s again.
                delay = 2000;
                await SendJson(HelloFactory!());
                await ReceiveLoop();
            }
            catch (Exception) when (!cts.IsCancellationRequested) { /* reintenta */ }
            if (cts.IsCancellationRequested) break;
            OnStatus?.Invoke(false, "Sin conexión con el servidor. Reintentando…");
            // Dispose cancels this wait, which ends the loop.
            try { await Task.Delay(delay, cts.Token); } catch { break; }
            delay = Math.Min(delay * 2, 15000);
        }
    }

    async Task ReceiveLoop()
    {
        var buf = new byte[64 * 1024];
        // One stream is reused for every message and emptied at the start of each.
        var ms = new MemoryStream();
        while (ws!.State == WebSocketState.Open && !cts.IsCancellationRequested)
        {
            ms.SetLength(0);
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(buf, cts.Token);
                // A Close frame ends ReceiveLoop, and Loop then reconnects.
                if (res.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buf, 0, res.Count);
            } while (!res.EndOfMessage);

            if (res.MessageType == WebSocketMessageType.Text)
            {
                try
                {
                    // GetBuffer can be longer than the data, so only the first Length bytes are
                    // parsed.
                    using var doc = JsonDocument.Parse(ms.GetBuffer().AsMemory(0, (int)ms.Length));
                    var root = doc.RootElement;
                    // Clone keeps the element valid after doc is disposed.
                    if (root.TryGetProperty("t", out var t))
                        OnJson?.Invoke(t.GetString()!, root.Clone());
                }
                catch (Exception) { }
            }
            else OnBinary?.Invoke(ms.GetBuffer(), (int)ms.Length);
        }
    }

    public bool IsOpen => ws?.State == WebSocketState.Open;

    public Task SendJson(object obj) => Send(
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj)),
        WebSocketMessageType.Text);

    public Task SendBinary(byte[] data) => Send(data, WebSocketMessageType.Binary);

    async Task Send(byte[] data, WebSocketMessageType type)
    {
        // A local copy keeps using the same socket even if Loop replaces ws. Sends made while the
        // socket is not open are dropped.
        var sock = ws;
        if (sock == null || sock.State != WebSocketState.Open) return;
        // ClientWebSocket allows only one send at a time.
        await sendLock.WaitAsync();
        try { await sock.SendAsync(data, type, true, cts.Token); }
        catch { }
        finally { sendLock.Release(); }
    }

    public void Dispose()
    {
        cts.Cancel();
        try { ws?.Abort(); } catch { }
    }
}
