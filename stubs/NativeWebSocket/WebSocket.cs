// Stand-in for the NativeWebSocket package: the same surface over System.Net.WebSockets.ClientWebSocket.
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    /// <summary>
    /// Only two close codes are named here, while NativeWebSocket's own enum also names the other
    /// standard codes. A cast from any other close status gives an unnamed value in this stub.
    /// </summary>
    public enum WebSocketCloseCode { Normal = 1000, Abnormal = 1006 }

    public enum WebSocketState { Connecting, Open, Closing, Closed }

    public class WebSocket
    {
        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        readonly Uri uri;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        readonly Queue<byte[]> queue = new Queue<byte[]>();

        public WebSocket(string url, Dictionary<string, string> headers = null)
        {
            uri = new Uri(url);
            if (headers != null) foreach (var h in headers) socket.Options.SetRequestHeader(h.Key, h.Value);
            // Самоподписанный сертификат принимаю только со своей машины.
            socket.Options.RemoteCertificateValidationCallback = (s, c, ch, errors) =>
                errors == SslPolicyErrors.None || uri.IsLoopback;
        }

        public WebSocketState State
        {
            get
            {
                switch (socket.State)
                {
                    case System.Net.WebSockets.WebSocketState.Connecting: return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.Open: return WebSocketState.Open;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                    case System.Net.WebSockets.WebSocketState.CloseReceived: return WebSocketState.Closing;
                    case System.Net.WebSockets.WebSocketState.None: return WebSocketState.Connecting;
                    default: return WebSocketState.Closed;
                }
            }
        }

        /// <summary>Открывает связь и принимает, пока её не закроют.</summary>
        public async Task Connect()
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
                OnOpen?.Invoke();
                // Приём идёт вне потока игры, закрытие — снова на нём.
                OnClose?.Invoke(await Receive());
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);
                OnClose?.Invoke(WebSocketCloseCode.Abnormal);
            }
        }

        async Task<WebSocketCloseCode> Receive()
        {
            var buf = new byte[64 * 1024];
            var ms = new System.IO.MemoryStream();
            while (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                var r = await socket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false); } catch { }
                    break;
                }
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                lock (queue) queue.Enqueue(ms.ToArray());
                ms.SetLength(0);
            }
            return socket.CloseStatus.HasValue ? (WebSocketCloseCode)(int)socket.CloseStatus.Value : WebSocketCloseCode.Abnormal;
        }

        /// <summary>Отдаёт принятое на потоке вызывающего.</summary>
        public void DispatchMessageQueue()
        {
            while (true)
            {
                byte[] m;
                lock (queue) { if (queue.Count == 0) return; m = queue.Dequeue(); }
                OnMessage?.Invoke(m);
            }
        }

        public async Task Send(byte[] bytes)
        {
            await sendLock.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, CancellationToken.None); }
            finally { sendLock.Release(); }
        }

        public async Task Close(WebSocketCloseCode code = WebSocketCloseCode.Normal, string reason = null)
        {
            if (socket.State != System.Net.WebSockets.WebSocketState.Open) { socket.Abort(); return; }
            try { await socket.CloseAsync((WebSocketCloseStatus)(int)code, reason, CancellationToken.None); }
            catch { socket.Abort(); }
        }
    }
}
