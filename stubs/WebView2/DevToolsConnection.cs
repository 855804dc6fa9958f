// Stand-in for Microsoft.Web.WebView2: one Chrome DevTools Protocol connection to a Chromium page
// over a loopback WebSocket. Commands get numbered ids and complete tasks when their responses
// arrive; events go to EventReceived. Sending and receiving run on two dedicated threads, so the
// socket never waits for the thread pool.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {

internal sealed class DevToolsConnection : IDisposable {
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly BlockingCollection<string> outgoing = new BlockingCollection<string>();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending =
        new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
    private int lastId;
    private int closed;

    /// <summary>Raised on the receive thread with the event name and its params object.</summary>
    public event Action<string, Dictionary<string, object>> EventReceived;

    /// <summary>Raised once when the socket ends, whatever the reason.</summary>
    public event Action Closed;

    public bool IsClosed { get { return closed != 0; } }

    /// <summary>A serializer for one thread; screenshots and frames are far above the default limit.</summary>
    public static JavaScriptSerializer Json() {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
    }

    public static async Task<DevToolsConnection> ConnectAsync(string url) {
        var connection = new DevToolsConnection();
        connection.socket.Options.Proxy = null;
        await connection.socket.ConnectAsync(new Uri(url), CancellationToken.None).ConfigureAwait(false);
        new Thread(connection.ReceiveLoop) { IsBackground = true, Name = "DevTools receive" }.Start();
        new Thread(connection.SendLoop) { IsBackground = true, Name = "DevTools send" }.Start();
        return connection;
    }

    /// <summary>
    /// Queues one command. The task ends with the result object, or faults with the protocol
    /// error message, or faults when the connection closes first.
    /// </summary>
    public Task<Dictionary<string, object>> SendAsync(string method, object parameters = null) {
        var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id = Interlocked.Increment(ref lastId);
        pending[id] = done;
        var message = new Dictionary<string, object> {
            { "id", id },
            { "method", method },
            { "params", parameters ?? new Dictionary<string, object>() }
        };
        try {
            outgoing.Add(Json().Serialize(message));
        } catch (InvalidOperationException) {
            // CompleteAdding already ran: the connection is closed.
        }
        if (IsClosed && pending.TryRemove(id, out done)) done.TrySetException(ClosedError(method));
        return done.Task;
    }

    private static Exception ClosedError(string method) {
        return new InvalidOperationException(method + ": the browser connection is closed.");
    }

    private void SendLoop() {
        try {
            foreach (string text in outgoing.GetConsumingEnumerable()) {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
        } catch (Exception) {
            Close();
        }
    }

    private void ReceiveLoop() {
        var json = Json();
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try {
            while (true) {
                WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
                    .GetAwaiter().GetResult();
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                Dispatch(json.DeserializeObject(text) as Dictionary<string, object>);
            }
        } catch (Exception) {
            // A dropped socket ends the loop like a close frame does.
        } finally {
            Close();
        }
    }

    private void Dispatch(Dictionary<string, object> message) {
        if (message == null) return;
        object id;
        if (message.TryGetValue("id", out id)) {
            TaskCompletionSource<Dictionary<string, object>> done;
            if (!pending.TryRemove(Convert.ToInt32(id), out done)) return;
            object error;
            if (message.TryGetValue("error", out error)) {
                var details = error as Dictionary<string, object>;
                done.TrySetException(new InvalidOperationException(
                    details != null && details.ContainsKey("message") ? Convert.ToString(details["message"]) : "DevTools error"));
            } else {
                object result;
                message.TryGetValue("result", out result);
                done.TrySetResult(result as Dictionary<string, object> ?? new Dictionary<string, object>());
            }
            return;
        }
        object method, parameters;
        if (!message.TryGetValue("method", out method)) return;
        message.TryGetValue("params", out parameters);
        var handler = EventReceived;
        if (handler == null) return;
        try {
            handler((string)method, parameters as Dictionary<string, object> ?? new Dictionary<string, object>());
        } catch (Exception) {
            // A failing event handler must not stop the receive loop.
        }
    }

    /// <summary>Ends the socket and fails every command still waiting for a response.</summary>
    public void Close() {
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        outgoing.CompleteAdding();
        try { socket.Abort(); } catch (Exception) { }
        foreach (int id in pending.Keys) {
            TaskCompletionSource<Dictionary<string, object>> done;
            if (pending.TryRemove(id, out done)) done.TrySetException(ClosedError("command " + id));
        }
        var handler = Closed;
        if (handler != null) handler();
    }

    public void Dispose() {
        Close();
        socket.Dispose();
    }
}

}
