// Stand-in for the game's room server: the "map" and "saltrock" rooms over WebSocket, speaking the JSON of stubs/Colyseus.
//
// Wire (text frames, one JSON object each):
//   client -> server: {"op":"join","room":NAME,"method":"joinOrCreate","options":{...}}, then {"op":"msg","type":T,"message":M}
//   server -> client: {"op":"joined","sessionId":S,"roomId":R} or {"op":"error","code":C,"message":TEXT} (then close),
//                     {"op":"state","state":{...}} (schema fields by name), {"op":"msg","type":T,"message":M}
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public static class Rooms
    {
        static readonly Dictionary<string, Room> open = new Dictionary<string, Room>();

        public static async Task Accept(HttpContext context, string name)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var session = new Session(socket);
            Room room = null;
            try
            {
                string first = await session.Receive();
                if (first == null) return;
                JsonElement options;
                using (var join = JsonDocument.Parse(first))
                    options = join.RootElement.TryGetProperty("options", out var o) ? o.Clone() : default;
                room = Find(name, options);
                string error = room == null ? "No room named \"" + name + "\" on this server." : room.Enter(session, options);
                if (error != null)
                {
                    room = null;
                    session.Send(new { op = "error", code = 4212, message = error });
                    await session.Close(WebSocketCloseStatus.PolicyViolation);
                    return;
                }
                while (true)
                {
                    string text = await session.Receive();
                    if (text == null) break;
                    using var frame = JsonDocument.Parse(text);
                    var root = frame.RootElement;
                    if (Program.Text(root, "op") != "msg") continue;
                    room.Receive(session, Program.Text(root, "type") ?? "", root.TryGetProperty("message", out var m) ? m : default);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is JsonException || e is IOException) { }
            finally
            {
                room?.Exit(session);
                await session.Close(WebSocketCloseStatus.NormalClosure);
            }
        }

        // joinOrCreate: one "map" room per map id, one "saltrock" room per state flavour (schema views or snapshot messages).
        static Room Find(string name, JsonElement options)
        {
            lock (open)
            {
                string key = name == "map" ? "map:" + (Program.Text(options, "mapId") ?? "arena")
                    : name == "saltrock" ? "saltrock:" + (Program.Text(options, "stateSync") == "schema-v1" ? "schema" : "plain")
                    : null;
                if (key == null) return null;
                if (!open.TryGetValue(key, out var room))
                    open[key] = room = name == "map" ? new MapRoom(key.Substring(4)) : new RealmRoom();
                return room;
            }
        }

        internal static double Number(JsonElement json, string name, double fallback = 0)
        {
            if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty(name, out var v)) return fallback;
            return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : v.ValueKind == JsonValueKind.True ? 1 : fallback;
        }

        internal static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    // One client connection; frames are queued and written in order by one writer, so rooms can send while holding their lock.
    // A monster a room keeps: where it stands and its health; fallen, it comes back whole after half a minute.
    public sealed class Mob
    {
        const double RespawnMs = 30000;

        public string id = Store.NewId(4);
        public double x, y, z, hp = 100, maxHp = 100, diedAt;

        // Takes a hit's damage and returns the health left.
        public double Hit(double damage)
        {
            hp = Math.Max(0, hp - damage);
            if (hp <= 0) diedAt = Rooms.Now;
            return hp;
        }

        // True when a fallen monster comes back now.
        public bool Return(double now)
        {
            if (hp > 0 || now - diedAt < RespawnMs) return false;
            hp = maxHp;
            return true;
        }
    }

    public sealed class Session
    {
        public readonly string Id = Store.NewId(5);
        readonly WebSocket socket;
        readonly Channel<byte[]> outgoing = Channel.CreateUnbounded<byte[]>();
        readonly Task writer;

        public Session(WebSocket socket)
        {
            this.socket = socket;
            writer = Task.Run(Write);
        }

        // Text goes out as written (no \u escapes), as a JavaScript server would send it.
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public void Send(object frame) => outgoing.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(frame, options));

        public void Message(string type, object message) => Send(new { op = "msg", type, message });

        async Task Write()
        {
            try
            {
                await foreach (var bytes in outgoing.Reader.ReadAllAsync())
                    await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is IOException) { }
        }

        public async Task<string> Receive()
        {
            var buffer = new byte[16384];
            using var stream = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                stream.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        // Queued frames go out before the close.
        public async Task Close(WebSocketCloseStatus status)
        {
            outgoing.Writer.TryComplete();
            await Task.WhenAny(writer, Task.Delay(2000));
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                    await socket.CloseAsync(status, "", CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is IOException) { }
        }
    }

    public abstract class Room
    {
        public readonly string Id = Store.NewId(5);
        protected readonly object gate = new object();
        protected readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        protected bool dirty;

        protected Room()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(50);
                    // A fault in one tick is reported and the room keeps running.
                    try { lock (gate) Tick(); }
                    catch (Exception e) { Console.Error.WriteLine("room " + Id + ": " + e); }
                }
            });
        }

        // Join answers null or the refusal shown to the player; the joined frame and first state go out under the same lock as the ticks.
        public string Enter(Session session, JsonElement options)
        {
            lock (gate)
            {
                string error = Join(session, options);
                if (error != null) return error;
                sessions[session.Id] = session;
                session.Send(new { op = "joined", sessionId = session.Id, roomId = Id });
                SendState(session);
                dirty = true;
                return null;
            }
        }

        public void Receive(Session session, string type, JsonElement message)
        {
            lock (gate) Message(session, type, message);
        }

        public void Exit(Session session)
        {
            lock (gate)
            {
                if (!sessions.Remove(session.Id)) return;
                Left(session);
                dirty = true;
            }
        }

        protected void Broadcast(string type, object message, Session except = null)
        {
            foreach (var s in sessions.Values) if (s != except) s.Message(type, message);
        }

        protected abstract string Join(Session session, JsonElement options);
        protected abstract void Message(Session session, string type, JsonElement message);
        protected abstract void Left(Session session);
        protected abstract void SendState(Session session);
        protected abstract void Tick();
    }
}
