// Sustituto (stand-in): miembros de .NET 8 que net48 y Mono no tienen y Polyfill no da, como
// miembros de extensión de C# 14. Se compila dentro del programa (src/DalraTix.csproj).
using System.Net.WebSockets;
using System.Reflection;

namespace DalraTix;

static class Net8
{
    extension(Environment)
    {
        /// <summary>El exe del programa (bajo Mono, el ensamblado de entrada, no el binario de mono).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(TextBox caja)
    {
        /// <summary>Texto gris que se ve mientras la caja está vacía y sin foco.</summary>
        public string PlaceholderText
        {
            set
            {
                var etiqueta = new Label
                {
                    Text = value, AutoSize = true, Location = Point.Empty, Cursor = Cursors.IBeam,
                    Font = caja.Font, ForeColor = SystemColors.GrayText, BackColor = caja.BackColor
                };
                void Actualizar(object? _, EventArgs __) => etiqueta.Visible = caja.Text == "" && !caja.Focused;
                caja.TextChanged += Actualizar;
                caja.GotFocus += Actualizar;
                caja.LostFocus += Actualizar;
                etiqueta.Click += (_, _) => caja.Focus();
                caja.Controls.Add(etiqueta);
            }
        }
    }

    extension(WebSocket ws)
    {
        public Task<WebSocketReceiveResult> ReceiveAsync(byte[] buffer, CancellationToken ct) =>
            ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

        public Task SendAsync(byte[] buffer, WebSocketMessageType tipo, bool finDeMensaje, CancellationToken ct) =>
            ws.SendAsync(new ArraySegment<byte>(buffer), tipo, finDeMensaje, ct);
    }
}
