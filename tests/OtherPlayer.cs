/*
 * Creates a second online player as a plain client that acts alongside the game. SignUp posts to
 * the auth sign-up endpoint for a bearer token, then posts to the character API for a character
 * id. Join uses both to enter the map room and gathers the room's chat and cast messages into
 * locked lists. Move, Chat and Cast then send room messages and block until each is sent. The
 * order is fixed: SignUp, then Join, then any send, because Send goes through Room, which stays
 * null until Join has run.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Colyseus;
using MeldeMex.Net;

namespace Tests
{
    /// <summary>The second player of the online tests: the engine is one per process, so the other adventurer is
    /// a plain client that signs up, makes a character and joins the "map" room as the game's NetworkWorld does,
    /// then walks, chats and casts by sending the same messages.</summary>
    public sealed class OtherPlayer : IDisposable
    {
        /// <summary>
        /// One HttpClient is shared by every instance and reused for every request, rather than one
        /// per call.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        public readonly string Name;
        public Room<MapState> Room { get; private set; }
        readonly string token, characterId;
        /// <summary>
        /// The room's receiving thread fills these two lists and the test thread reads them, so
        /// both sides lock the list they touch.
        /// </summary>
        readonly List<NetworkWorld.ChatMessage> chats = new List<NetworkWorld.ChatMessage>();
        readonly List<NetworkWorld.CastMessage> casts = new List<NetworkWorld.CastMessage>();

        OtherPlayer(string name, string token, string characterId)
        {
            Name = name;
            this.token = token;
            this.characterId = characterId;
        }

        /// <summary>A new account (sign-up as SupabaseAuth calls it) with one character of that name.</summary>
        public static OtherPlayer SignUp(string name)
        {
            // Eight hex digits from a fresh Guid are appended to the lowered name, so a repeated
            // name still gets a new account on every run.
            string email = name.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            var session = Post(ServerFixture.Setting("SUPABASE_URL") + "/auth/v1/signup",
                "{\"email\":\"" + email + "\",\"password\":\"segredo123\"}", null);
            // Reads the access token from the sign-up reply; GetProperty throws if the reply has
            // no such property, which stops the test here.
            string token = session.GetProperty("access_token").GetString();
            // The character API is reached with the token as bearer; the reply's character.id is
            // what Join later sends as characterId.
            var created = Post(NetConfig.ApiFor(ServerUrl) + "/api/characters", "{\"name\":\"" + name + "\",\"vocation\":\"Knight\"}", token);
            return new OtherPlayer(name, token, created.GetProperty("character").GetProperty("id").GetString());
        }

        static string ServerUrl => ServerFixture.Setting("SERVER_1").Split('|')[1];

        static JsonElement Post(string url, string json, string bearer)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            // The anon key goes on every request, the character API call included, not only the
            // auth one.
            request.Headers.Add("apikey", ServerFixture.Setting("SUPABASE_ANON_KEY"));
            if (bearer != null) request.Headers.Add("Authorization", "Bearer " + bearer);
            var reply = http.Send(request);
            string body = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A non-success status throws with the URL, the status code and the body, so a failed
            // sign-up or character creation names its cause.
            if (!reply.IsSuccessStatusCode) throw new InvalidOperationException(url + " answered " + (int)reply.StatusCode + ": " + body);
            // Clone yields an element that no longer depends on the parsed document, so the caller
            // can keep it.
            return JsonDocument.Parse(body).RootElement.Clone();
        }

        /// <summary>Joins the start map. Run off the engine's thread, so the room's handlers run on its own
        /// receiving thread and need no frames.</summary>
        public OtherPlayer Join()
        {
            // The join runs on a pool thread and the caller blocks on it, so the room's callbacks
            // are not tied to the engine's thread.
            Room = Task.Run(async () =>
            {
                var room = await new Client(ServerUrl).JoinOrCreate<MapState>("map", new Dictionary<string, object>
                {
                    { "mapId", ServerFixture.Setting("START_MAP") }, { "token", token }, { "characterId", characterId }, { "protocol", NetConfig.Protocol },
                });
                // Handlers are registered before waiting for the first state, so chat or cast
                // messages that arrive during the join are still recorded.
                room.OnMessage<NetworkWorld.ChatMessage>("chat", m => { lock (chats) chats.Add(m); });
                room.OnMessage<NetworkWorld.CastMessage>("cast", m => { lock (casts) casts.Add(m); });
                // Join returns only once the first state has arrived, so Room's state is filled
                // when the caller gets the player back.
                await room.WaitForFirstState();
                return room;
            }).GetAwaiter().GetResult();
            return this;
        }

        /// <summary>
        /// Every move sends height 0, speed 4 and a forward input of moveZ 1, so only x, z and the
        /// heading ry vary between calls.
        /// </summary>
        public void Move(float x, float z, float ry = 0f) => Send("move", new Dictionary<string, object>
        {
            { "x", x }, { "y", 0f }, { "z", z }, { "ry", ry }, { "speed", 4f }, { "moveX", 0f }, { "moveZ", 1f }, { "strafe", false },
        });

        /// <summary>
        /// Chat always goes to the "Geral" channel.
        /// </summary>
        public void Chat(string text) => Send("chat", new Dictionary<string, object> { { "text", text }, { "channel", "Geral" } });

        /// <summary>
        /// Without a target, an empty string is sent as the target.
        /// </summary>
        public void Cast(string spell, float x, float y, float z, string target = "") => Send("cast", new Dictionary<string, object>
        {
            { "spell", spell }, { "target", target }, { "x", x }, { "y", y }, { "z", z },
        });

        /// <summary>
        /// Blocks until the send completes, so each message has been handed over before the test
        /// goes on.
        /// </summary>
        void Send(string type, object message) => Room.Send(type, message).GetAwaiter().GetResult();

        /// <summary>
        /// Both properties copy the list under its lock, so callers can enumerate the copy while
        /// new messages keep arriving.
        /// </summary>
        public List<NetworkWorld.ChatMessage> Chats { get { lock (chats) return new List<NetworkWorld.ChatMessage>(chats); } }
        public List<NetworkWorld.CastMessage> Casts { get { lock (casts) return new List<NetworkWorld.CastMessage>(casts); } }

        public void Dispose()
        {
            // The null check makes Dispose do nothing when Join never ran.
            Room?.Leave().GetAwaiter().GetResult();
        }
    }
}
