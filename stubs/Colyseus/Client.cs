// Stand-in for Colyseus (Colyseus client): Client, Room<T>, callbacks and join errors over a WebSocket speaking the stand-in server's JSON.
//
// Wire (text frames, one JSON object each), shared with stubs/Server:
//   client -> server: {"op":"join","room":NAME,"method":"joinOrCreate","options":{...}}, then {"op":"msg","type":T,"message":M}
//   server -> client: {"op":"joined","sessionId":S,"roomId":R} or {"op":"error","code":C,"message":TEXT} (then close),
//                     {"op":"state","state":{...}} (fields by name), {"op":"msg","type":T,"message":M}
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Colyseus
{
    public delegate void CloseWithCodeEventHandler(int code);
    public delegate void StateChangeEventHandler<T>(T state, bool isFirstState);

    // The server refused the join; Message is the server's own text.
    public partial class MatchMakeException : Exception
    {
        public MatchMakeException(string message) : base(message) { }
    }

    public partial class Client
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                | System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        private readonly string endpoint;

        public Client(string endpoint)
        {
            this.endpoint = endpoint.TrimEnd('/');
        }

        /// <summary>
        /// Unlike the Colyseus client, which first reserves a seat with an HTTP matchmaking request
        /// and then opens the room socket, this stub connects straight to the room socket and joins
        /// with a single frame.
        /// </summary>
        public async Task<Room<T>> JoinOrCreate<T>(string roomName, Dictionary<string, object> options = null) where T : Schema.Schema
        {
            // Handlers must run where the game's code runs (the engine's main thread), so its context is kept.
            var context = SynchronizationContext.Current;
            var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri(endpoint + "/rooms/" + Uri.EscapeDataString(roomName)), CancellationToken.None).ConfigureAwait(false);
                var join = new Dictionary<string, object>
                {
                    { "op", "join" }, { "room", roomName }, { "method", "joinOrCreate" },
                    { "options", options ?? new Dictionary<string, object>() },
                };
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(join, Options);
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                string reply = await Receive(socket).ConfigureAwait(false);
                if (reply == null) throw new MatchMakeException("The server closed the connection while joining.");
                using (var document = JsonDocument.Parse(reply))
                {
                    var root = document.RootElement;
                    string op = root.GetProperty("op").GetString();
                    if (op == "error") throw new MatchMakeException(root.GetProperty("message").GetString());
                    var room = new Room<T>(roomName, socket, context)
                    {
                        SessionId = root.GetProperty("sessionId").GetString(),
                    };
                    room.Start();
                    return room;
                }
            }
            catch
            {
                socket.Abort();
                socket.Dispose();
                throw;
            }
        }

        // One whole text message, or null once the socket has closed.
        internal static async Task<string> Receive(ClientWebSocket socket)
        {
            var buffer = new byte[16384];
            using (var stream = new MemoryStream())
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    stream.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
                }
            }
        }
    }

    public partial class Room<T> where T : Schema.Schema
    {
        public string SessionId { get; internal set; }
        public string Name { get; }
        public T State { get; }

        public event StateChangeEventHandler<T> OnStateChange;
        public event CloseWithCodeEventHandler OnLeave;

        internal StateCallbackStrategy<T> callbacks;

        private readonly ClientWebSocket socket;
        private readonly SynchronizationContext context;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, Action<JsonElement>> handlers = new Dictionary<string, Action<JsonElement>>();
        private readonly TaskCompletionSource<bool> firstState = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private Task receiving = Task.CompletedTask;
        private bool hadState;
        private int left;

        internal Room(string name, ClientWebSocket socket, SynchronizationContext context)
        {
            Name = name;
            this.socket = socket;
            this.context = context;
            State = Activator.CreateInstance<T>();
        }

        internal void Start()
        {
            receiving = Task.Run(ReceiveLoop);
        }

        public Task WaitForFirstState() => firstState.Task;

        public Task Send(string type) => Post(new Dictionary<string, object> { { "op", "msg" }, { "type", type } });

        public Task Send(string type, object message) => Post(new Dictionary<string, object> { { "op", "msg" }, { "type", type }, { "message", message } });

        public void OnMessage<TMessage>(string type, Action<TMessage> handler)
        {
            handlers[type] = json =>
            {
                object value;
                if (typeof(TMessage) == typeof(string))
                    value = json.ValueKind == JsonValueKind.String ? json.GetString() : json.ValueKind == JsonValueKind.Null ? null : json.GetRawText();
                else
                    value = json.ValueKind == JsonValueKind.Null ? null : JsonSerializer.Deserialize<TMessage>(json.GetRawText(), Client.Options);
                handler(value == null ? default : (TMessage)value);
            };
        }

        // Sends the close frame; OnLeave follows when the server's close arrives.
        public async Task Leave(bool consented = true)
        {
            if (socket.State == WebSocketState.Open)
            {
                try
                {
                    await sending.WaitAsync().ConfigureAwait(false);
                    try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, consented ? "leave" : "", CancellationToken.None).ConfigureAwait(false); }
                    finally { sending.Release(); }
                }
                catch (WebSocketException) { }
                catch (ObjectDisposedException) { }
            }
            await Task.WhenAny(receiving, Task.Delay(3000)).ConfigureAwait(false);
            if (socket.State != WebSocketState.Closed) socket.Abort();
        }

        private async Task Post(Dictionary<string, object> frame)
        {
            if (socket.State != WebSocketState.Open) throw new InvalidOperationException("The room connection is not open.");
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Client.Options);
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sending.Release(); }
        }

        private async Task ReceiveLoop()
        {
            int code = 1006;
            try
            {
                while (true)
                {
                    string text = await Client.Receive(socket).ConfigureAwait(false);
                    if (text == null)
                    {
                        code = (int)(socket.CloseStatus ?? WebSocketCloseStatus.Empty);
                        if (socket.State == WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                        break;
                    }
                    var document = JsonDocument.Parse(text);
                    Dispatch(() =>
                    {
                        using (document) Handle(document.RootElement);
                    });
                }
            }
            catch (Exception e) when (e is WebSocketException || e is JsonException || e is ObjectDisposedException)
            {
                // A broken connection ends the room as a close does: OnLeave below tells the game.
            }
            if (Interlocked.Exchange(ref left, 1) == 0)
                Dispatch(() =>
                {
                    firstState.TrySetCanceled();
                    OnLeave?.Invoke(code);
                });
        }

        private void Handle(JsonElement root)
        {
            string op = root.GetProperty("op").GetString();
            if (op == "state")
            {
                State.Apply(root.GetProperty("state"));
                bool first = !hadState;
                hadState = true;
                callbacks?.Changed();
                OnStateChange?.Invoke(State, first);
                firstState.TrySetResult(true);
            }
            else if (op == "msg")
            {
                string type = root.GetProperty("type").GetString();
                var message = root.TryGetProperty("message", out var m) ? m : default;
                // Types with no handler are dropped, as the real client does (with a warning there).
                if (handlers.TryGetValue(type, out var handler)) handler(message);
            }
        }

        // Posted to the captured context (the engine's main thread); without one, run in order on the receiving thread.
        private void Dispatch(Action action)
        {
            if (context != null) context.Post(_ => action(), null);
            else action();
        }
    }

    // Listeners on the room's state collections, raised after each state patch.
    public static partial class Callbacks
    {
        public static StateCallbackStrategy<T> Get<T>(Room<T> room) where T : Schema.Schema
        {
            return room.callbacks ?? (room.callbacks = new StateCallbackStrategy<T>(room));
        }
    }

    public partial class StateCallbackStrategy<T> where T : Schema.Schema
    {
        private readonly Room<T> room;
        private readonly List<Action> watchers = new List<Action>();

        internal StateCallbackStrategy(Room<T> room)
        {
            this.room = room;
        }

        internal void Changed()
        {
            foreach (var watcher in watchers.ToArray()) watcher();
        }

        public Action OnAdd<TValue>(Func<T, Schema.MapSchema<TValue>> collection, Action<string, TValue> handler, bool immediate = true)
        {
            var known = Snapshot(collection);
            if (immediate)
                foreach (var pair in known) handler(pair.Key, pair.Value);
            Action watcher = () =>
            {
                var now = Snapshot(collection);
                foreach (var pair in now)
                    if (!known.TryGetValue(pair.Key, out var before) || !ReferenceEquals(before, pair.Value)) handler(pair.Key, pair.Value);
                known = now;
            };
            watchers.Add(watcher);
            return () => watchers.Remove(watcher);
        }

        public Action OnRemove<TValue>(Func<T, Schema.MapSchema<TValue>> collection, Action<string, TValue> handler)
        {
            var known = Snapshot(collection);
            Action watcher = () =>
            {
                var now = Snapshot(collection);
                foreach (var pair in known)
                    if (!now.ContainsKey(pair.Key)) handler(pair.Key, pair.Value);
                known = now;
            };
            watchers.Add(watcher);
            return () => watchers.Remove(watcher);
        }

        private Dictionary<string, TValue> Snapshot<TValue>(Func<T, Schema.MapSchema<TValue>> collection)
        {
            var map = collection(room.State);
            return map == null ? new Dictionary<string, TValue>() : new Dictionary<string, TValue>(map.items);
        }
    }
}
