/*
 * Ties the local explorer to a Colyseus "map" room while a logged-in session exists, mirroring
 * other players and server-driven mobs and streaming local movement, casts, chat and performance
 * samples back. Hook adds the component to the scene's ExplorerController object on load. Start
 * waits one frame, registers the scene's mobs and calls Connect, which joins, installs message
 * handlers and state callbacks, waits up to 10 s for the first state and only then sets joined. A
 * room leave starts Reconnect, which repeats Connect until joined is true again. The static
 * properties read Instance's room, inventory and network state so HUD code can query it, falling
 * back to defaults when not connected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Colyseus;
using Colyseus.Schema;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.Net
{
    /// <summary>
    /// Liga o cliente ao servidor autoritativo sem trocar personagem nem cenário.
    ///
    /// Sem conta logada (NetSession inativo) ele não aparece e o jogo segue offline. Com uma
    /// conta, ele pede para entrar na sala do mapa atual usando o mesmo personagem de sempre.
    /// </summary>
    public sealed class NetworkWorld : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Start and cleared in OnDestroy only when it still points at this component.
        /// </summary>
        public static NetworkWorld Instance { get; private set; }
        /// <summary>
        /// Last xp value from a "vitals" message; being static, it keeps its value after the
        /// component is destroyed.
        /// </summary>
        public static int Xp;
        /// <summary>
        /// Needs joined as well as a room, because room is assigned as soon as the join returns,
        /// before the first state has synced.
        /// </summary>
        public static bool Connected => Instance && Instance.room != null && Instance.joined;
        /// <summary>Conta logada e personagem vindo do servidor.</summary>
        public static bool Active => Instance && NetSession.Online;
        /// <summary>
        /// The players map also holds the local session, so the count includes the local hero.
        /// </summary>
        public static int PlayersOnline => Connected ? Instance.room.State.players.Count : 0;
        /// <summary>
        /// Shows the name list when joined, "Reconectando..." when logged in but between rooms, and
        /// "Offline" when there is no session.
        /// </summary>
        public static string OnlineNames =>
            Connected
                ? JoinNames(Instance.remotes.Values)
                : Active ? "Reconectando..." : "Offline";

        /// <summary>
        /// Puts the local character's name first, adds each live remote (destroyed ones fail
        /// Unity's bool check), then sorts ordinally ignoring case, so "bia" and "Ana" come out as
        /// "Ana\nbia".
        /// </summary>
        private static string JoinNames(IEnumerable<RemotePlayer> remotes)
        {
            var names = new List<string> { NetSession.Character.name };
            foreach (var remote in remotes)
                if (remote) names.Add(remote.DisplayName);
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            return string.Join("\n", names);
        }

        /// <summary>Itens equipados. null até a mochila do servidor chegar.</summary>
        public static EquipmentMessage Equipment =>
            Active && Instance.inventory != null ? Instance.inventory.equipment : null;
        /// <summary>Dano/armadura/vida totais, conta de dentro do servidor.</summary>
        public static StatsMessage Stats =>
            Active && Instance.inventory != null ? Instance.inventory.stats : null;
        /// <summary>
        /// Silently dropped when not joined; nothing is queued for later.
        /// </summary>
        public static void Equip(string id)
        {
            if (Connected) Instance.room.Send("equip", new Dictionary<string, object> { { "id", id } });
        }
        /// <summary>
        /// Same gating as Equip; the slot name is sent as given.
        /// </summary>
        public static void Unequip(string slot)
        {
            if (Connected) Instance.room.Send("unequip", new Dictionary<string, object> { { "slot", slot } });
        }
        /// <summary>
        /// Empty string rather than null when offline or before the first inventory message.
        /// </summary>
        public static string OwnedMount => Active && Instance.inventory != null ? Instance.inventory.mount : "";
        /// <summary>
        /// Reads the synced player state, not the inventory, so this reflects riding right now
        /// rather than owning a mount.
        /// </summary>
        public static bool Riding => Active && Instance.myState != null && !string.IsNullOrEmpty(Instance.myState.mount);
        public static int Gold => Active && Instance.inventory != null ? Instance.inventory.gold : 0;
        public static InventoryItem[] InventoryItems =>
            Active && Instance.inventory != null ? Instance.inventory.items : null;

        /// <summary>
        /// Returns the empty-bag text both offline and when the item list is null or empty, and a
        /// loading text in the gap between joining and the first inventory message.
        /// </summary>
        public static string InventoryText
        {
            get
            {
                if (!Active)
                    return "Sua mochila está vazia.";
                if (Instance.inventory == null)
                    return "Carregando mochila...";
                if (Instance.inventory.items == null || Instance.inventory.items.Length == 0)
                    return "Sua mochila está vazia.";

                var lines = new List<string>();
                foreach (var entry in Instance.inventory.items)
                    lines.Add("◆  " + (entry.id == "guardian_essence" ? "Essência de guardião" : entry.id) + "  ×" + entry.count);
                return string.Join("\n", lines);
            }
        }
        /// <summary>
        /// Inverse of RegisterMobs: walks every object in the loaded scene, including inactive
        /// ones, and drops each mob that has a network id from the lookup.
        /// </summary>
        public void UnregisterMobs(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            foreach (var root in scene.GetRootGameObjects())
                foreach (var mob in root.GetComponentsInChildren<ExplorationMob>(true))
                    if (mob && !string.IsNullOrEmpty(mob.NetworkId))
                        mobs.Remove(mob.NetworkId);
        }

        /// <summary>
        /// Runs once after the first scene loads; from then on sceneLoaded re-runs Attach for every
        /// later scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Hook()
        {
            // O objeto precisa existir nas cenas que usam NetSession no Awake; o componente
            // em si só liga o cliente depois que as cenas carregaram.
            void Attach()
            {
                // Skips when there is no online session or a component is already registered as
                // Instance.
                if (!NetSession.Online || Instance) return;
                // Cria sob o jogador ativo da cena.
                var anchor = FindAnyObjectByType<ExplorerController>();
                // With no ExplorerController in the scene nothing is attached, so that scene plays
                // offline.
                if (!anchor) return;
                anchor.gameObject.AddComponent<NetworkWorld>();
            }
            SceneManager.sceneLoaded += (_, __) => Attach();
            // Called directly as well, because the scene that triggered this hook has already
            // raised its sceneLoaded.
            Attach();
        }

        private IEnumerator Start()
        {
            // Set before the yield so a sceneLoaded in the meantime does not attach a second
            // component.
            Instance = this;
            // The HUD's chat opens in its own Start, which comes after this one on entering: a
            // frame later the notice shows.
            yield return null;
            // The component is added to the ExplorerController's object by Hook, so player is
            // expected to be present here.
            player = GetComponent<ExplorerController>();
            heroAnimator = player.animator;
            RegisterMobs(gameObject.scene);
            // Garante que o herói tem um WorldStreamer.
            if (!GetComponent<WorldStreamer>()) gameObject.AddComponent<WorldStreamer>();

            ExplorerController.SpellCast += OnLocalCast;
            // Routes HUD chat input to this component; OnDestroy clears it only if it still points
            // here.
            ArenaHud.ChatSubmitted = SendChat;
            ArenaHud.ShowChat("Mundo", "Conectando ao servidor...", "Sistema");
            // Fire-and-forget; with first set to true, a failed join destroys the component
            // instead of retrying.
            _ = Connect(true);
        }

        /// <summary>
        /// Entra/reentra na sala do mapa atual. A primeira conexão falhar derruba o jogo
        /// para offline (não havia o que fazer); reconexões continuam tentando.
        /// </summary>
        private async Task Connect(bool first)
        {
            // Only client creation and matchmaking are covered; failures later in the method are
            // not caught here.
            try
            {
                client = new Client(NetConfig.ServerUrl);
                // The join options carry the start map, access token, character id, a protocol
                // number and the one-off device report.
                room = await client.JoinOrCreate<MapState>("map", new Dictionary<string, object>
                {
                                { "mapId", NetConfig.StartMap },
                                { "token", NetSession.AccessToken },
                                { "characterId", NetSession.Character.id },
                                { "protocol", 3 },
                    { "device", DeviceReport() },
                });
            }
            catch (System.Exception e)
            {
                // Matchmaking errors carry a message worth showing directly; anything else is
                // wrapped as the server being down.
                string reason = e is MatchMakeException me ? me.Message : "Servidor fora do ar (" + e.Message + ")";
                if (first)
                {
                    ArenaHud.ShowChat("Mundo", "Não deu para entrar online: " + reason + " — jogando offline.", "Sistema");
                    player.Notify("Offline: " + reason);
                    // Removing the component runs OnDestroy, which clears Instance, so Active and
                    // Connected go false and the game stays offline.
                    Destroy(this);
                }
                else ArenaHud.ShowChat("Mundo", "Reconexão pendente: " + reason, "Sistema");
                return;
            }

            // A tela pode ter mudado (ida a outro mapa) durante o join; nada de ligar
            // jogadores fantasmas numa cena que não existe mais.
            if (!this) { room.Leave(); return; }

            // Captures this room so the leave handler and the sync check can tell whether a later
            // join has replaced the room field.
            var joinedRoom = room;

            room.OnMessage<CastMessage>("cast", m =>
            {
                if (m == null) return;
                // Only remotes are keyed here; the local session is never added to remotes, so an
                // echo of the local cast is ignored.
                if (remotes.TryGetValue(m.id, out var remote) && remote)
                    remote.PlayCast(m.spell, new Vector3((float)m.x, (float)m.y, (float)m.z));
            });

            room.OnMessage<ChatMessage>("chat", m =>
            {
                if (m != null)
                    ArenaHud.ShowChat(m.from, m.text, m.channel);
            });

            room.OnMessage<CorrectMessage>("correct", m =>
            {
                // Server position correction; only the position is forced and the current yaw is
                // kept.
                if (m != null)
                    player.PlaceAt(new Vector3((float)m.x, (float)m.y, (float)m.z), transform.eulerAngles.y);
            });
            room.OnMessage<VitalsMessage>("vitals", m =>
            {
                if (m == null || !player) return;
                Xp = m.xp;
                player.ApplyServerVitals(m.hp, m.mana, m.level, m.maxHp);
            });
            room.OnMessage<InventoryMessage>("inventory", m =>
            {
                // Stored even when null, which sends the inventory properties back to their
                // loading and default values.
                inventory = m;
                if (m == null)
                    return;

                ArenaHud.ShowChat("Sistema", "Mochila atualizada.", "Sistema");
                ArenaHud.BagUpdated();
            });
            room.OnMessage<MobsMessage>("mobs", m =>
            {
                if (m?.mobs == null) return;
                foreach (var info in m.mobs)
                {
                    // Mobs the client never registered are skipped; the server list can name mobs
                    // from scenes that are not loaded.
                    if (info == null || !mobs.TryGetValue(info.id, out var mob) || !mob) continue;
                    // Renames the GameObject only when the server sends a different non-empty
                    // name.
                    if (!string.IsNullOrEmpty(info.name) && mob.name != info.name) mob.name = info.name;
                    mob.ApplyNetwork(info.id, new Vector3(info.x, info.y, info.z), info.hp, info.maxHp);
                }
            });
            // Medição de latência do servidor: responde com o mesmo carimbo recebido
            // e guarda a última latência no monitor.
            room.OnMessage<PingMessage>("ping", m =>
            {
                if (m == null) return;
                // A value of 0 or less keeps the previous reading instead of showing zero latency.
                PerfMonitor.PingMs = m.last > 0 ? m.last : PerfMonitor.PingMs;
                // Echoes the server's timestamp unchanged; no pong is sent before the join is
                // confirmed.
                if (joined) room.Send("pong", new Dictionary<string, object> { { "t", m.t } });
            });
            // O servidor pode mandar o ritmo dos relatórios (no mínimo a cada 5 s).
            room.OnMessage<PerfConfigMessage>("perfConfig", m =>
            {
                // Intervals under 5 s are ignored; perfInterval starts at 0, so reports stay off
                // until a valid config arrives.
                if (m != null && m.seconds >= 5)
                {
                    perfInterval = m.seconds;
                    nextPerf = Time.unscaledTime + m.seconds;
                    // Takes a sample and throws the numbers away before the next report is due.
                    if (PerfMonitor.Instance)
                        PerfMonitor.Instance.TakeSample(out _, out _, out _, out _);
                }
            });
            room.OnMessage<TameMessage>("tame", m =>
            {
                if (m == null) return;
                // Any state other than "start" or "ok" is treated as a failure and shows the
                // server's reason.
                if (m.state == "start")
                    player.Notify("Domando " + MountRider.NameOf(m.kind) + "...");
                else if (m.state == "ok")
                {
                    player.Notify(MountRider.NameOf(m.kind) + " domado!");
                    ArenaHud.ShowChat("Sistema", MountRider.NameOf(m.kind) + " agora é sua montaria. Z monta e desmonta.", "Sistema");
                }
                else
                {
                    player.Notify(m.reason);
                    ArenaHud.ShowChat("Sistema", m.reason, "Sistema");
                }
            });
            room.OnMessage<MobAttackMessage>("mobAttack", m =>
            {
                // Purely visual: damage is not read here and hp changes come through other
                // messages.
                if (m == null || !mobs.TryGetValue(m.id, out var mob) || !mob) return;
                if (mob.animator) mob.animator.SetTrigger("Cast");
                // Corpo a corpo só mostra a pancada visual; à distância, dispara o projétil visual.
                if (mob.meleeReach > 0)
                {
                    ArenaVfxLibrary.SmashWindup(mob.transform, mob.meleeReach);
                    return;
                }
                Vector3 target;
                // The target id is either the local session or a remote; aiming is 1 unit above
                // the feet, and an unknown target skips the bolt.
                if (m.target == room.SessionId) target = player.transform.position + Vector3.up;
                else if (remotes.TryGetValue(m.target, out var remote) && remote)
                    target = remote.transform.position + Vector3.up;
                else return;
                EnemyMagicBolt.FireVisual(mob.AimPoint, target, mob.boltStyle);
            });

            room.OnLeave += (code) =>
            {
                // A leave from an older room must not tear down a newer connection that already
                // replaced it.
                if (room != joinedRoom) return;
                joined = false;
                room = null;
                // Remotes are despawned and the map cleared so the next join respawns everyone
                // from fresh state.
                foreach (var remote in remotes.Values) if (remote) remote.Despawn();
                remotes.Clear();
                if (this)
                {
                    ArenaHud.ShowChat("Mundo", "Desconectado do servidor (" + code + "). Reconectando...", "Sistema");
                    player.Notify("Reconectando ao servidor");
                    // The reconnecting flag keeps a single retry loop; a leave raised during
                    // Reconnect's own attempts does not start a second one.
                    if (!reconnecting) StartCoroutine(Reconnect());
                }
            };

            // State callbacks react to players added or removed after the join; entries that
            // arrived with the join are handled again below.
            var callbacks = Callbacks.Get(room);
            callbacks.OnAdd(state => state.players, (key, state) =>
            {
                // The local entry is kept as myState and snaps the hero to the server position,
                // 0.05 above the server height, with the server yaw.
                if (key == room.SessionId)
                {
                    myState = state;
                    player.PlaceAt(new Vector3((float)state.x, (float)state.y + 0.05f, (float)state.z), (float)state.ry);
                }
                else if (!remotes.ContainsKey(key))
                    remotes[key] = RemotePlayer.Spawn(heroAnimator ? heroAnimator.gameObject : null, state);
            }, true);

            callbacks.OnRemove(state => state.players, (key, state) =>
            {
                // Despawns only if the remote object still exists, but always removes the key.
                if (remotes.TryGetValue(key, out var remote))
                {
                    if (remote) remote.Despawn();
                    remotes.Remove(key);
                }
            });

            // Espera o primeiro pacote de estado antes de confirmar a entrada. Se demorar,
            // sai da sala e deixa a reconexão tentar de novo.
            var firstState = joinedRoom.WaitForFirstState();
            // The timeout comes from a realtime coroutine, so the wait is about 10 s whether or
            // not the game is paused.
            var timeout = new TaskCompletionSource<bool>();
            var timer = StartCoroutine(StateTimeout(timeout));
            await Task.WhenAny(firstState, timeout.Task);
            // Guarded because StartCoroutine and StopCoroutine cannot be used once the component
            // is destroyed.
            if (this) StopCoroutine(timer);

            // Covers a timeout as well as a faulted or cancelled first state.
            if (!firstState.IsCompleted || firstState.IsFaulted || firstState.IsCanceled)
            {
                if (this) ArenaHud.ShowChat("Mundo", "A sala demorou para sincronizar. Tentando novamente...", "Sistema");
                // Leaving raises the leave handler, which still matches joinedRoom and starts
                // Reconnect.
                joinedRoom.Leave();
                // O OnLeave aciona a reentrada.
                return;
            }
            // The component was destroyed or a different join took over while waiting, so this
            // room is dropped.
            if (!this || room != joinedRoom) { joinedRoom.Leave(); return; }
            // Sincroniza o estado que chegou junto do join (antes do listener existir).
            foreach (var pair in room.State.players)
            {
                if (pair.Key == room.SessionId)
                {
                    myState = pair.Value;
                    player.PlaceAt(new Vector3((float)pair.Value.x, (float)pair.Value.y + 0.05f, (float)pair.Value.z), (float)pair.Value.ry);
                }
                else if (!remotes.ContainsKey(pair.Key))
                    remotes[pair.Key] = RemotePlayer.Spawn(heroAnimator ? heroAnimator.gameObject : null, pair.Value);
            }
            // From here on Update sends movement and the Send helpers stop dropping requests.
            joined = true;
            // An empty "sync" message is sent once, right after the join is confirmed.
            room.Send("sync", new Dictionary<string, object>());
            ArenaHud.ShowChat("Mundo", "Online em " + room.State.mapId + " como " + NetSession.Character.name + ".", "Sistema");
        }

        /// <summary>Rede caiu: tenta entrar de volta até o servidor voltar.</summary>
        private IEnumerator Reconnect()
        {
            // Set before the first wait so a second leave during the delay does not start another
            // loop.
            reconnecting = true;
            // 3 s before the first retry, then 5 s after each failed attempt.
            yield return new WaitForSecondsRealtime(3f);
            while (this && !joined)
            {
                // A failed join only shows the pending notice and returns, so the loop decides
                // whether to try again.
                var attempt = Connect(false);
                while (this && !attempt.IsCompleted) yield return null;
                // joined turns true only when the attempt finished its whole sync; otherwise it
                // waits and retries.
                if (!joined) yield return new WaitForSecondsRealtime(5f);
            }
            reconnecting = false;
        }

        private IEnumerator StateTimeout(TaskCompletionSource<bool> timeout)
        {
            yield return new WaitForSecondsRealtime(10f);
            // TrySetResult does nothing if the task is already complete, so firing after a
            // successful sync is harmless.
            timeout.TrySetResult(true);
        }

        private void Update()
        {
            // Nothing is sent or driven until the first state has synced.
            if (!joined || room == null) return;
            UpdateMount();

            // Perf reports use unscaled time, so pausing or slowing time does not delay them.
            if (Time.unscaledTime >= nextPerf && perfInterval > 0f && PerfMonitor.Instance)
            {
                nextPerf = Time.unscaledTime + perfInterval;
                SendPerf();
            }

            // 2 Hz parado, 12 Hz andando.
            if (Time.time < nextMove) return;
            var pos = transform.position;
            float ry = transform.eulerAngles.y;
            // Counts as moving past 0.02 units since the last send (squared 0.0004) or more than 1
            // degree of turn; moving 0.03 gives 0.0009 and sends again after 1/12 s, otherwise
            // after 0.5 s.
            bool moving = (pos - lastSent).sqrMagnitude > 0.0004f || Mathf.Abs(Mathf.DeltaAngle(ry, lastSentYaw)) > 1f;
            nextMove = Time.time + (moving ? 1f / 12f : 0.5f);
            // Compared against the last sent pose rather than the last frame, so slow drift is
            // still picked up.
            lastSent = pos;
            lastSentYaw = ry;

            // Mounted speed comes from the controller; on foot the animator's Speed is divided by
            // 0.62, and 0 is sent without an animator.
            float speed = player.Mounted
                ? player.GroundSpeed // montado: desliza igual à montaria que aparece para todos
                : heroAnimator ? heroAnimator.GetFloat("Speed") / 0.62f : 0f;
            room.Send("move", new Dictionary<string, object>
            {
                { "x", pos.x }, { "y", pos.y }, { "z", pos.z }, { "ry", ry },
                { "speed", speed },
                { "moveX", heroAnimator ? heroAnimator.GetFloat("MoveX") : 0f },
                { "moveZ", heroAnimator ? heroAnimator.GetFloat("MoveZ") : 0f },
                { "strafe", heroAnimator && heroAnimator.GetBool("Strafe") },
            });
        }

        /// <summary>A montaria segue o estado de rede e anda junto do personagem.</summary>
        private void UpdateMount()
        {
            // The MountRider is added on the first joined frame and anchored to the hero's
            // animator transform when there is one.
            if (!rider)
            {
                rider = gameObject.AddComponent<MountRider>();
                rider.Init(heroAnimator ? heroAnimator.transform : null);
            }
            // A null state or null mount counts as no mount.
            string kind = myState?.mount ?? "";
            // Mount visuals, the Mounted flag and the 1.3x speed multiplier change only when the
            // synced mount kind changes.
            if (kind != shownMount)
            {
                shownMount = kind;
                rider.Set(kind);
                player.Mounted = kind != "";
                player.SpeedMultiplier = kind != "" ? 1.3f : 1f;
            }
            // Driven every frame so the mount follows the hero's current ground speed.
            rider.Drive(player.GroundSpeed);
        }

        private void SendPerf()
        {
            // Each call takes a fresh sample window from the monitor.
            PerfMonitor.Instance.TakeSample(out float avg, out float min, out float low1, out float p95);
            room.Send("perf", new Dictionary<string, object>
            {
                { "fpsAvg", avg }, { "fpsMin", min }, { "fpsLow1", low1 }, { "frameP95", p95 },
                { "quality", PerformanceSettings.Level }, { "renderScale", PerformanceSettings.RenderScale },
                { "tilesLoaded", WorldStreamer.Instance ? WorldStreamer.Instance.LoadedCount : 1 },
                { "rain", WeatherDirector.IsRaining }, { "wind", WindBoost.On },
                { "memoryMb", (int)(UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() >> 20) },
            });
        }

        /// <summary>Identifica o aparelho (modelo da GPU e memória). Vai uma vez, junto do join.</summary>
        private static Dictionary<string, object> DeviceReport()
        {
            // Collected each time Connect builds its join options; in the editor "Editor" replaces
            // the platform name.
            return new Dictionary<string, object>
            {
                { "platform", Application.isEditor ? "Editor" : Application.platform.ToString() },
                { "build", Application.version },
                { "gpu", SystemInfo.graphicsDeviceName },
                { "vramMb", SystemInfo.graphicsMemorySize },
                { "cpu", SystemInfo.processorType },
                { "cores", SystemInfo.processorCount },
                { "ramMb", SystemInfo.systemMemorySize },
                { "os", SystemInfo.operatingSystem },
                { "screen", Screen.width + "x" + Screen.height },
            };
        }

        public void RequestTame(string mobId)
        {
            // Silently ignored until joined; the server's reply comes back as a "tame" message.
            if (joined) room.Send("tame", new Dictionary<string, object> { { "target", mobId } });
        }

        public void RequestMount()
        {
            if (joined) room.Send("mount", new Dictionary<string, object>());
        }

        /// <summary>
        /// Raised by ExplorerController for local casts; the target id is an empty string when
        /// nothing is targeted.
        /// </summary>
        private void OnLocalCast(string spell, Vector3 point)
        {
            if (!joined) return;
            room.Send("cast", new Dictionary<string, object>
            {
                { "spell", spell },
                { "target", player.Target ? player.Target.NetworkId : "" },
                { "x", point.x }, { "y", point.y }, { "z", point.z },
            });
        }

        /// <summary>Pede ao servidor para destravar o personagem.</summary>
        public void RequestUnstick()
        {
            if (joined) room.Send("unstick", new Dictionary<string, object>());
        }

        /// <summary>Pede ao servidor para renascer.</summary>
        public void RequestRespawn()
        {
            if (joined) room.Send("respawn", new Dictionary<string, object>());
        }

        /// <summary>
        /// Walks every object in the loaded scene, including inactive ones; a repeated NetworkId
        /// keeps the last mob found.
        /// </summary>
        public void RegisterMobs(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            foreach (var root in scene.GetRootGameObjects())
                foreach (var mob in root.GetComponentsInChildren<ExplorationMob>(true))
                    if (mob && !string.IsNullOrEmpty(mob.NetworkId))
                        mobs[mob.NetworkId] = mob;
            // Lets the controller refresh its own mob list once the lookup has been updated.
            if (player) player.RefreshWorldMobs();
        }

        private void SendChat(string text)
        {
            // When not joined, the text is only echoed locally under the offline player name.
            if (joined) room.Send("chat", new Dictionary<string, object>
            {
                { "text", text }, { "channel", "Geral" },
            });
            else ArenaHud.ShowChat(PlayerSession.Name, text, "Geral");
        }

        private void OnDestroy()
        {
            ExplorerController.SpellCast -= OnLocalCast;
            // The cast is needed to compare delegates; the HUD callback is cleared only if it
            // still routes here.
            if (ArenaHud.ChatSubmitted == (System.Action<string>)SendChat)
                ArenaHud.ChatSubmitted = null;
            foreach (var remote in remotes.Values) if (remote) remote.Despawn();
            remotes.Clear();
            // Leaving while destroyed does not restart Reconnect, because the leave handler checks
            // this first.
            if (room != null) room.Leave();
            if (Instance == this) Instance = null;
        }

        // Campos
        // ----------------------------------------------------------------

        private Client client;
        /// <summary>
        /// Null while disconnected; replaced on each join attempt.
        /// </summary>
        private Room<MapState> room;
        /// <summary>
        /// True only between a fully synced join and the next leave.
        /// </summary>
        private bool joined;
        private bool reconnecting;
        private ExplorerController player;
        private Animator heroAnimator;
        /// <summary>
        /// Last inventory payload; null until the first message or after a null one.
        /// </summary>
        private InventoryMessage inventory;
        /// <summary>
        /// perfInterval 0 disables reports; nextPerf is an unscaled-time deadline.
        /// </summary>
        private float perfInterval, nextPerf;
        /// <summary>
        /// Keyed by the server's session id; the local session is never stored here.
        /// </summary>
        private readonly Dictionary<string, RemotePlayer> remotes = new Dictionary<string, RemotePlayer>();
        /// <summary>
        /// Keyed by NetworkId; filled by RegisterMobs and read by the mob and mobAttack handlers.
        /// </summary>
        private readonly Dictionary<string, ExplorationMob> mobs = new Dictionary<string, ExplorationMob>();
        /// <summary>
        /// The local player's synced state, taken from the state callbacks or the post-join loop;
        /// its mount drives UpdateMount.
        /// </summary>
        private PlayerState myState;
        private MountRider rider;
        /// <summary>
        /// Starts as "" so the first UpdateMount without a mount does not call rider.Set.
        /// </summary>
        private string shownMount = "";
        /// <summary>
        /// Game-time deadline for the next move message.
        /// </summary>
        private float nextMove;
        /// <summary>
        /// Position and yaw from the last move message, used for the moving check.
        /// </summary>
        private Vector3 lastSent;
        private float lastSentYaw;

        // Mensagens do servidor
        // ----------------------------------------------------------------
        [System.Serializable] public class CastMessage { public string id, spell, target; public double x, y, z; }
        [System.Serializable] public class ChatMessage { public string from, text, channel; }
        [System.Serializable] public class CorrectMessage { public double x, y, z; }
        /// <summary>
        /// hp, maxHp and mana arrive as floats and are handed straight to ApplyServerVitals.
        /// </summary>
        [System.Serializable] public class VitalsMessage { public float hp, maxHp, mana; public int level, xp; }
        [System.Serializable] public class InventoryItem { public string id; public int count; }
        /// <summary>
        /// A full snapshot: each message replaces the whole stored inventory.
        /// </summary>
        [System.Serializable] public class InventoryMessage
        {
            public InventoryItem[] items;
            public EquipmentMessage equipment;
            public int gold;
            public string mount;
            public StatsMessage stats;
        }
        [System.Serializable]
        public class TameMessage { public string state, kind, reason; }
        /// <summary>
        /// t is echoed back in "pong"; last is the latency the server measured.
        /// </summary>
        [System.Serializable]
        public class PingMessage { public double t; public float last; }
        [System.Serializable]
        public class PerfConfigMessage { public float seconds; }
        [System.Serializable]
        public class EquipmentMessage { public string weapon, armor, trinket; }
        [System.Serializable]
        public class StatsMessage { public int power, vigor, armor, maxHp; }
        /// <summary>
        /// One entry per mob in a "mobs" message; its position is turned into a Vector3 by the
        /// handler.
        /// </summary>
        [System.Serializable]
        public class MobMessage { public string id, name, target; public float x, y, z, hp, maxHp; }
        [System.Serializable] public class MobsMessage { public MobMessage[] mobs; }
        [System.Serializable] public class MobAttackMessage { public string id, target; public float damage; }
    }
}
