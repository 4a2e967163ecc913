/*
 * Drives the player's wizard. Each frame, Update checks world, network and life state, then turns
 * keyboard and mouse input into movement through a CharacterController, target picking and spell
 * casts. Every control scheme ends in MoveWorld, which handles facing, gravity and animator
 * parameters. All spells draw on one mana pool and keep their own next-ready timestamps, which the
 * cooldown properties read back, and each cast raises the static SpellCast event. Offline the
 * class runs the arena itself: damage, mana regeneration, wave spawning and round resets. Online
 * it hands vitals, respawns, taming and mounting to NetworkWorld and mirrors whatever
 * ApplyServerVitals delivers.
 */
using System.Linq;
using MeldeMex.Net;
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Guarantees the CharacterController that Awake caches into body, which every movement and
    /// teleport path uses.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class ExplorerController : MonoBehaviour
    {
        public Transform cameraTransform;
        public Animator animator;
        /// <summary>
        /// Units per second, multiplied by SpeedMultiplier in MoveWorld; 12.4 is also the top of
        /// the AnimRate curve there.
        /// </summary>
        public float walkSpeed = 6.8f;
        public float runSpeed = 12.4f;
        /// <summary>
        /// Degrees per second, used only when Tibia mode turns the body with the horizontal keys.
        /// </summary>
        public float turnSpeed = 190f;
        /// <summary>
        /// Costs are mana units out of MaxMana. Each *CooldownTime and *Duration is seconds added
        /// to Time.time at cast. Offline, mana regenerates at 6 per second, so refilling HealCost
        /// from empty takes about 8.3 s.
        /// </summary>
        public const float MaxMana = 100f;
        public const float BoltCost = 6f;
        public const float PortalCost = 30f;
        public const float NovaCost = 20f;
        public const float HealCost = 50f;
        public const float ThunderCost = 35f;
        public const float ThunderCooldownTime = 12f;
        public const float IceCost = 25f;
        public const float IceCooldownTime = 5f;
        public const float InvisCost = 30f;
        public const float InvisCooldownTime = 30f;
        public const float InvisDuration = 15f;
        public const float LightCost = 20f;
        public const float LightCooldownTime = 40f;
        public const float LightDuration = 30f;
        public const float PortalCooldownTime = 8f;
        public const float NovaCooldownTime = 6f;
        public const float HealCooldownTime = 20f;
        /// <summary>
        /// Starts full; offline it is regenerated in Update and spent by the Try methods, while
        /// online ApplyServerVitals overwrites it.
        /// </summary>
        private float mana = MaxMana;
        /// <summary>
        /// Non-Priston modes only: records whether the left press started off the HUD, so the
        /// release only counts as a click if it did.
        /// </summary>
        private bool clickValid;
        /// <summary>
        /// Priston hold flags: set on the left press depending on whether it landed on a mob, and
        /// both cleared on release.
        /// </summary>
        private bool holdMove;
        private bool holdAttack;
        /// <summary>
        /// Throttle timestamp for re-aiming the held Priston walk: first update 0.15 s after the
        /// press, then every 0.1 s.
        /// </summary>
        private float nextHoldMove;
        public UnityEngine.Vector3[] route;
        /// <summary>
        /// May still reference a dead or destroyed mob; checks read it through Target, which
        /// filters those out.
        /// </summary>
        private ExplorationMob target;
        private CharacterController body;
        /// <summary>
        /// Offline it holds the template mobs first, then the extras spawned by ResetRound.
        /// ResetRound treats every index at or past templates.Length as an extra to destroy.
        /// </summary>
        private readonly System.Collections.Generic.List<ExplorationMob> opponents = new();
        /// <summary>
        /// Position captured in Awake; offline Respawn teleports back here.
        /// </summary>
        private Vector3 spawn;
        private float health = 100f;
        /// <summary>
        /// Persists across frames so gravity accumulates in MoveWorld; teleports reset it to zero
        /// so a fall does not carry over.
        /// </summary>
        private float verticalSpeed;
        /// <summary>
        /// Bolt global cooldown; like the other next* fields it is an absolute Time.time, so zero
        /// means ready.
        /// </summary>
        private float nextSpell;
        private float nextPortal;
        private float nextNova;
        private float nextHeal;
        /// <summary>
        /// Expiry time for notice; Notify sets it 2 s ahead.
        /// </summary>
        private float noticeUntil;
        private float hurtUntil;
        /// <summary>
        /// Zero means the between-wave timer is not armed; the Won branch of Update arms it, and
        /// ResetRound clears it.
        /// </summary>
        private float nextLevelAt;
        /// <summary>
        /// Click-to-move goal; null means no path. stuckTime measures how long progress toward it
        /// has stalled.
        /// </summary>
        private Vector3? destination;
        private ClickMarker marker;
        private float stuckTime;
        /// <summary>
        /// Scene mobs found once in Start; each wave resets these and clones them for extras.
        /// </summary>
        private ExplorationMob[] templates;
        private string notice;
        /// <summary>
        /// Public flag; when set, MoveWorld still measures ground speed but feeds zero speed to the
        /// animator.
        /// </summary>
        public bool Mounted;
        /// <summary>
        /// Horizontal speed measured by the last MoveWorld call, stamped with groundSpeedAt.
        /// </summary>
        private float groundSpeed;
        private float groundSpeedAt;
        private float nextThunder;
        private float nextIce;
        private float nextInvis, invisibleUntil;
        private float nextLight, lightUntil;
        public Material cloakMaterial;
        /// <summary>
        /// Cloak state: the renderers swapped, their original sharedMaterials by index, the runtime
        /// material copy, and when the swap began (for the fade-in).
        /// </summary>
        private Renderer[] cloakRenderers;
        private Material[][] cloakSaved;
        private Material cloakInstance;
        private bool cloaked;
        private float cloakSince;
        /// <summary>
        /// Throttles fall recovery to one request every 2 s, so an online unstick request is not
        /// repeated each frame while waiting.
        /// </summary>
        private float nextUnstick;
        /// <summary>
        /// Scales walking and running alike in MoveWorld.
        /// </summary>
        public float SpeedMultiplier = 1f;
        public float MaxHealth { get; private set; } = 100f;
        public int Level { get; private set; } = 1;
        public float Health => health;
        /// <summary>
        /// Reports the last measured speed only if MoveWorld ran within 0.15 s; otherwise zero, so
        /// stale values fade out.
        /// </summary>
        public float GroundSpeed => Time.time - groundSpeedAt < 0.15f ? groundSpeed : 0f;
        public bool IsAlive => health > 0f;
        /// <summary>
        /// Null for a destroyed or dead mob, so callers never need to check IsAlive themselves.
        /// </summary>
        public ExplorationMob Target => target && target.IsAlive ? target : null;
        /// <summary>
        /// Seconds left before the next bolt, never negative. The other *Cooldown properties follow
        /// the same pattern with their own timestamps.
        /// </summary>
        public float Cooldown => Mathf.Max(0f, nextSpell - Time.time);
        public float Mana => mana;
        public float NovaCooldown => Mathf.Max(0f, nextNova - Time.time);
        public float HealCooldown => Mathf.Max(0f, nextHeal - Time.time);
        public float PortalCooldown => Mathf.Max(0f, nextPortal - Time.time);
        public float ThunderCooldown => Mathf.Max(0f, nextThunder - Time.time);
        public float InvisCooldown => Mathf.Max(0f, nextInvis - Time.time);
        public float LightCooldown => Mathf.Max(0f, nextLight - Time.time);
        /// <summary>
        /// Zero once the player is dead, whatever lightUntil says; InvisibleLeft below works the
        /// same way.
        /// </summary>
        public float LightLeft => IsAlive ? Mathf.Max(0f, lightUntil - Time.time) : 0f;
        public float InvisibleLeft => IsAlive ? Mathf.Max(0f, invisibleUntil - Time.time) : 0f;
        /// <summary>
        /// Dying ends invisibility at once, because InvisibleLeft drops to zero.
        /// </summary>
        public bool Invisible => InvisibleLeft > 0f;
        public float IceCooldown => Mathf.Max(0f, nextIce - Time.time);
        /// <summary>
        /// The message shows for 2 s after Notify, then reads as empty.
        /// </summary>
        public string Notice => Time.time < noticeUntil ? notice : "";
        /// <summary>
        /// Starts near 0.9 after a hit (0.3 s left times 3) and falls linearly to 0 over the next
        /// 0.3 s.
        /// </summary>
        public float HurtFlash => Mathf.Clamp01((hurtUntil - Time.time) * 3f);

        public int Wave => Level;
        public int EnemyCount => opponents.Count;
        /// <summary>
        /// Counts only mobs that still exist and are alive.
        /// </summary>
        public int AliveCount => opponents.Count(m => m && m.IsAlive);
        /// <summary>
        /// Never true online. Offline it needs at least one opponent, with every entry either
        /// destroyed or dead.
        /// </summary>
        public bool Won => !NetworkWorld.Active && opponents.Count > 0 && opponents.All(m => !m || !m.IsAlive);
        /// <summary>
        /// Seconds until the next wave starts; zero when the wave is not cleared.
        /// </summary>
        public float NextLevelIn => Won ? Mathf.Max(0f, nextLevelAt - Time.time) : 0f;

        /// <summary>
        /// Static, so listeners hear every controller's casts. It passes the spell name plus the
        /// target position, or the caster's own position when there is no target.
        /// </summary>
        public static event System.Action<string, Vector3> SpellCast;

        private void Awake()
        {
            // Cached before Start so PlaceAt and Respawn can rely on it.
            body = GetComponent<CharacterController>();
            spawn = transform.position;
        }

        private void Start()
        {
            // Without FindObjectsInactive.Include only active mobs are found, so these become the
            // templates for every wave.
            templates = Object.FindObjectsByType<ExplorationMob>(FindObjectsSortMode.None);
            opponents.Clear();
            opponents.AddRange(templates);
            // Static counters shared by all mobs; clearing them here starts the tally from zero
            // for the first round.
            ExplorationMob.Defeated = 0;
            ExplorationMob.Score = 0;
            // Adds the companion components only if missing. ArenaAudio is added unconditionally,
            // and the cursor component only when ArenaMedia is present.
            if (!GetComponent<WorldStreamer>()) gameObject.AddComponent<WorldStreamer>();
            if (!GetComponent<ArenaHud>()) gameObject.AddComponent<ArenaHud>();
            gameObject.AddComponent<ArenaAudio>();
            if (GetComponent<ArenaMedia>() && !GetComponent<ArenaCursor>())
                gameObject.AddComponent<ArenaCursor>();
            foreach (ExplorationMob m in templates)
                m.ResetMob(Level);
            // Online, replaces the demo roster with the networked mobs straight away.
            if (NetworkWorld.Active) RefreshWorldMobs();
            Notify("LEVEL 1 — sobreviva e elimine os guardiões");
        }

        // Couple everything spell-related to the world's actual enemies (the
        // server's mobs, when there's one) instead of the demo arena roster.
        public void RefreshWorldMobs()
        {
            // Offline the template roster is kept as is.
            if (!NetworkWorld.Active) return;
            opponents.Clear();
            // Includes inactive mobs, so PickMob and CycleTarget must skip ones that are not
            // active in the hierarchy.
            opponents.AddRange(Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            ArenaHud hud = GetComponent<ArenaHud>();
            // Lets the HUD rebuild its enemy display from the new list.
            if (hud) hud.RefreshEnemies();
        }

        /// <summary>
        /// The order of the early returns matters: each gate below stops movement and casting, and
        /// most of them zero the animator speed so the character does not freeze mid-stride.
        /// </summary>
        private void Update()
        {
            // Terreno a partir do seed: o personagem espera o chunk dele aparecer antes de cá.
            if (DemoChunkWorld.Active && !DemoChunkWorld.Instance.Ready)
            {
                // While the streamed terrain is not ready, nothing else runs, not even fall
                // recovery.
                if (animator) animator.SetFloat("Speed", 0f);
                return;
            }
            // Caiu fora do mapa (vão entre terrenos, buraco)? Sobe de volta — online também.
            if (transform.position.y < -15f && Time.time >= nextUnstick)
            {
                // Below -15 the player is recovered, at most once every 2 s; online the server
                // places the player, offline Respawn does.
                nextUnstick = Time.time + 2f;
                if (NetworkWorld.Active) NetworkWorld.Instance.RequestUnstick();
                else Respawn();
            }
            // R only works while dead. Offline, ResetRound with no argument restarts at level 1.
            if (Input.GetKeyDown(KeyCode.R) && !IsAlive)
            {
                if (NetworkWorld.Active) NetworkWorld.Instance.RequestRespawn();
                else ResetRound();
            }
            if (!IsAlive)
            {
                animator.SetFloat("Speed", 0f);
                return;
            }

            // Online, ninguém age até o servidor confirmar a entrada — sem isso
            // alguém fazia fast travel antes de existir e aparecia do lado de fora.
            if (NetworkWorld.Active && !NetworkWorld.Connected)
            {
                animator.SetFloat("Speed", 0f);
                return;
            }

            // F: domar · Z: montaria.
            if (!ArenaHud.Typing)
            {
                // Taming and mounting keys are read before the world-ready and win gates, but not
                // while chat typing is active.
                if (Input.GetKeyDown(KeyCode.F)) TryTame();
                if (Input.GetKeyDown(KeyCode.Z)) ToggleMount();
            }

            // Esperando o seu mundo chegar no cliente — eterno sobre chão invisível.
            if (NetworkWorld.Active && WorldStreamer.Instance && !WorldStreamer.Instance.ReadyAt(transform.position))
            {
                animator.SetFloat("Speed", 0f);
                return;
            }

            // Wave cleared: hold, then start the next level.
            if (Won)
            {
                animator.SetFloat("Speed", 0f);
                // Arms the pause once: 4.5 s after the last mob falls, ResetRound moves to the
                // next level.
                if (nextLevelAt <= 0f) nextLevelAt = Time.time + 4.5f;
                if (Time.time >= nextLevelAt) ResetRound(nextLevel: true);
                return;
            }

            // Mana regenerates over time (skipped online: the server owns it).
            if (!NetworkWorld.Active)
                mana = Mathf.Min(MaxMana, mana + 6f * Time.deltaTime);

            // Typing blocks movement and spells but, sitting after the regen step, lets offline
            // mana keep regenerating.
            if (ArenaHud.Typing)
            {
                animator.SetFloat("Speed", 0f);
                return;
            }

            // Movement: keyboard, click path and held right-click steering all
            // feed the same local mover, so direction changes never wait for
            // a network round trip.
            ControlMode controlMode = ControlStyle.Mode;
            // Right mouse held changes how Tibia mode steers and also suppresses left-click
            // handling in the other modes.
            bool rightHeld = Input.GetMouseButton(1);
            bool running = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Vector3 moveBefore = transform.position;
            // Tibia: steering is relative to the body's own facing, not the camera.
            if (controlMode == ControlMode.Tibia)
            {
                // Holding both mouse buttons walks forward without a key.
                bool rightAttack = rightHeld && Input.GetMouseButton(0);
                float turn = Input.GetAxisRaw("Horizontal");
                float forward = rightAttack ? 1f : Input.GetAxisRaw("Vertical");
                // With no right button and no target, the horizontal axis turns the body at
                // turnSpeed and is then zeroed, so it does not strafe. With either one, it strafes
                // sideways.
                if (!(rightHeld || Target))
                {
                    if (turn != 0f) transform.Rotate(0f, turn * turnSpeed * Time.deltaTime, 0f);
                    turn = 0f;
                }
                // Snaps the body to the orbit camera's yaw while right is held, so forward follows
                // where the camera looks.
                var camera = Camera.main ? Camera.main.GetComponent<ExplorerCamera>() : null;
                if (rightHeld && !Target && camera)
                    transform.rotation = Quaternion.Euler(0f, camera.yaw, 0f);
                // Threshold 0.01 on the squared length means inputs under 0.1 count as idle and
                // let click-to-move continue.
                Vector2 input = Vector2.ClampMagnitude(new Vector2(turn, forward), 1f);
                if (input.sqrMagnitude > 0.01f)
                {
                    ClearDestination();
                    Vector3 local = transform.forward * input.y + transform.right * input.x;
                    // Backing up is slowed to 65 % of normal speed.
                    if (input.y < 0f) local *= 0.65f;
                    // faceMovement is false because the body already faces where Tibia steering
                    // points. The strafe animation is used with a target, when backing up or when
                    // moving sideways.
                    MoveWorld(local, running, Time.deltaTime, faceMovement: false, directional: Target || input.y <= 0f || Mathf.Abs(input.x) > 0.01f);
                }
                else FollowDestination(running);
            }
            else
            {
                // Priston reads WASD keys directly (arrow keys ignored); the other modes use the
                // input axes. Both go through camera-relative Move.
                Vector2 input = controlMode == ControlMode.Priston
                    ? new Vector2((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f),
                                  (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f))
                    : new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
                input = Vector2.ClampMagnitude(input, 1f);
                if (input.sqrMagnitude > 0.01f)
                {
                    ClearDestination();
                    Move(input, running, Time.deltaTime);
                }
                else FollowDestination(running);
            }

            // If we stopped making progress toward the destination, stop and tell the player.
            if (destination.HasValue)
            {
                // Horizontal progress made this frame, whatever the input source.
                float moved = Vector3.ProjectOnPlane(transform.position - moveBefore,
                    Vector3.up).magnitude;
                // Stuck means less than a quarter of a walking frame's distance. At 60 fps that is
                // 6.8 / 60 × 0.25 ≈ 0.028 m; the counter resets on any frame that moves more.
                stuckTime = moved < walkSpeed * Time.deltaTime * 0.25f ? stuckTime + Time.deltaTime : 0f;
                // After 0.6 s of continuous stalling, the path and marker are dropped.
                if (stuckTime > 0.6f) { ClearDestination(); Notify("Caminho bloqueado"); }
            }

            // Tab cycles through nearby targets.
            if (Input.GetKeyDown(KeyCode.Tab)) CycleTarget();

            if (controlMode == ControlMode.Priston)
            {
                // Hold left over a monster = fight it back to back, no repeat
                // clicks. Hold left over open ground = walk there and keep
                // going until you let go (or a mob gets in the way).
                if (Input.GetMouseButtonDown(0) && !ArenaHud.PointerOverHud())
                {
                    // Clicks over HUD elements are ignored, and a mob under the cursor takes
                    // priority over ground.
                    ExplorationMob mob = PickMob(Input.mousePosition);
                    if (mob)
                    {
                        SelectMob(mob);
                        holdAttack = true;
                        holdMove = false;
                        // Fires immediately on press; later bolts come from the held-button check
                        // below, paced by the bolt cooldown.
                        TryCast();
                    }
                    else
                    {
                        holdMove = true;
                        holdAttack = false;
                        nextHoldMove = Time.time + 0.15f;
                        // The first step goes through the full click handler (with sound and
                        // collider-based mob selection); later re-aims are quiet.
                        HandleClick(Camera.main.ScreenPointToRay(Input.mousePosition));
                    }
                }

                if (Input.GetMouseButton(0) && holdMove && Time.time >= nextHoldMove)
                {
                    nextHoldMove = Time.time + 0.1f;
                    // Re-aims only onto walkable ground: normal.y above 0.5, slopes under 60°, and
                    // neither an obstacle nor a mob. Otherwise the previous destination stands.
                    if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                            out RaycastHit ground, 150f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                        && ground.normal.y > 0.5f
                        && !ground.collider.GetComponentInParent<ArenaObstacle>()
                        && !ground.collider.GetComponentInParent<ExplorationMob>())
                        MoveTo(ground.point, quiet: true);
                }

                // Holding on the chosen mob keeps trying to cast each frame; TryCast's own
                // cooldown limits the rate to one bolt per 0.55 s.
                if (Input.GetMouseButton(0) && holdAttack && Target) TryCast();

                // Letting go ends both hold modes, but a destination already set is still walked
                // to.
                if (Input.GetMouseButtonUp(0)) { holdMove = false; holdAttack = false; }
            }
            else
            {
                // The click acts on release, and only if the press began off the HUD.
                if (Input.GetMouseButtonDown(0))
                    clickValid = !ArenaHud.PointerOverHud();
                // A release after orbiting the camera, or with right held, is treated as camera
                // control, not a click.
                if (Input.GetMouseButtonUp(0) && clickValid
                    && !ExplorerCamera.Orbited && !rightHeld)
                    HandleClick(Camera.main.ScreenPointToRay(Input.mousePosition));
            }

            // Space or 1 are read as held keys, so holding either fires repeatedly at the cooldown
            // rate. The other spell keys fire once per press.
            if (Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.Alpha1)) TryCast();
            if (Input.GetKeyDown(KeyCode.Alpha2)) TryNova();
            if (Input.GetKeyDown(KeyCode.Q)) TryPortal();
            if (Input.GetKeyDown(KeyCode.Alpha3)) TryThunder();
            if (Input.GetKeyDown(KeyCode.Alpha4)) TryIce();
            if (Input.GetKeyDown(KeyCode.Alpha5)) TryInvisible();
            if (Input.GetKeyDown(KeyCode.Alpha6)) TryLight();
            if (Input.GetKeyDown(KeyCode.E)) TryHeal();
            // Escape drops the current target.
            if (Input.GetKeyDown(KeyCode.Escape) && Target) ClearTarget();
            // Targets beyond 40 m are dropped. The spells themselves require 30–32 m, so between
            // those distances the target stays selected but casting refuses.
            if (Target && Vector3.Distance(transform.position, Target.transform.position) > 40f)
            { target = null; holdAttack = false; Notify("Alvo fora de alcance"); }

            // Offline only: falling below -10 respawns at the end of the frame, without the
            // 2-second spacing of the earlier -15 check.
            if (!NetworkWorld.Active && transform.position.y < -10f) Respawn();

            // Runs last each live frame, so the cloak materials follow the current invisibility
            // state.
            UpdateCloak();
            TargetLight.Track(Target);
        }

        // Nearest living mob whose on-screen body footprint contains the cursor.
        public ExplorationMob PickMob(Vector3 screenPoint)
        {
            // Without a main camera no mob can be picked.
            Camera cam = Camera.main;
            if (!cam) return null;
            ExplorationMob best = null;
            float bestDist = float.MaxValue;
            // Screen pixels covered by one world unit at depth 1, from the vertical field of view.
            // At 1080 px and 60° this is 1080 / (2 × tan 30°) ≈ 935.
            float pixelsPerUnit = Screen.height / (2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            foreach (ExplorationMob mob in opponents)
            {
                // Dead, destroyed and inactive mobs (for example server mobs out of view) cannot
                // be picked.
                if (!mob || !mob.IsAlive || !mob.gameObject.activeInHierarchy) continue;
                Vector3 sc = cam.WorldToScreenPoint(mob.AimPoint);
                // Mobs behind the camera have non-positive depth and are skipped.
                if (sc.z <= 0f) continue;
                // World pick radius plus 0.7, scaled by depth, never below 34 px. For PickRadius 1
                // at depth 20 with 935 px per unit: 1.7 × 935 / 20 ≈ 79 px.
                float radius = Mathf.Max(34f, (mob.PickRadius + 0.7f) * pixelsPerUnit / sc.z);
                float dist = Vector2.Distance(screenPoint, sc);
                // Among mobs whose circle contains the cursor, the one whose aim point is closest
                // on screen wins.
                if (dist < radius && dist < bestDist) { best = mob; bestDist = dist; }
            }
            return best;
        }

        private void SelectMob(ExplorationMob mob)
        {
            // Outside Priston, clicking the current target deselects it. Priston keeps it, so
            // pressing again on the same mob goes on attacking.
            if (mob == Target && ControlStyle.Mode != ControlMode.Priston) { ClearTarget(); return; }
            target = mob;
            Notify(mob.name + " selecionado · ESPAÇO para atacar");
            ArenaAudio.Play(ArenaSound.Select);
        }

        public void ClearTarget()
        {
            target = null;
            holdAttack = false;
            Notify("Alvo liberado");
        }

        /// <summary>
        /// Order: screen-space pick first, then a 150 m physics ray. The first hit decides between
        /// selecting, walking, or refusing.
        /// </summary>
        private void HandleClick(Ray ray)
        {
            ExplorationMob hovered = PickMob(Input.mousePosition);
            if (hovered) { SelectMob(hovered); return; }

            // A mob's model may have been hit as a collider but not grabbed by
            // the aim test (a little too skinny to clear the pick radius) — never
            // send this click out as a walk order for a creature in your way.
            if (Physics.Raycast(ray, out RaycastHit hit, 150f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var hitMob = hit.collider.GetComponentInParent<ExplorationMob>();
                // A live mob's collider hit hands off to SelectTarget. That casts its own ray
                // capped at 60 m, so a mob hit farther away ends up unselected with the select
                // prompt.
                if (hitMob && hitMob.IsAlive) { SelectTarget(ray); return; }
                // Walkable means the surface tilts less than 60° (normal.y above 0.5) and is not
                // part of an obstacle.
                if (hit.normal.y > 0.5f && !hit.collider.GetComponentInParent<ArenaObstacle>())
                {
                    MoveTo(hit.point);
                    return;
                }
            }
            // Reached when the ray hits nothing, a dead mob, a steep surface or an obstacle.
            Notify("Não dá para andar até lá");
        }

        // Click-to-move: walk toward the point until it is reached or a move
        // key cancels it.
        public void MoveTo(Vector3 point) => MoveTo(point, quiet: false);

        /// <summary>
        /// quiet suppresses the select sound, for the repeated re-aims during a held Priston walk.
        /// </summary>
        public void MoveTo(Vector3 point, bool quiet)
        {
            // Orders are ignored while dead or during the between-wave pause.
            if (!IsAlive || Won) return;
            destination = point;
            stuckTime = 0f;
            // Reuses the existing marker rather than spawning a new one for each click.
            if (marker) marker.Place(point);
            else marker = ClickMarker.Spawn(point);
            if (!quiet) ArenaAudio.Play(ArenaSound.Select);
        }

        // Heads for the clicked destination, running while still far from it,
        // and stops once it is reached.
        private void FollowDestination(bool running)
        {
            // With no destination it still calls MoveWorld with a zero direction, so gravity,
            // facing the target and animator damping keep updating.
            if (destination.HasValue)
            {
                Vector3 toGoal = destination.Value - transform.position;
                toGoal.y = 0f;
                float distance = toGoal.magnitude;
                // Arrival is judged on the ground plane within 0.4 m, so height differences at the
                // goal do not block it.
                if (distance < 0.4f)
                {
                    ClearDestination();
                    MoveWorld(Vector3.zero, running, Time.deltaTime, faceMovement: false, directional: Target != null);
                }
                else
                {
                    // Runs whenever more than 2.5 m remain, even without Shift. Passing
                    // faceMovement true turns the body toward the path unless a target overrides
                    // the facing.
                    MoveWorld(toGoal / distance, running || distance > 2.5f,
                        Time.deltaTime, true, Target != null);
                }
            }
            else MoveWorld(Vector3.zero, running, Time.deltaTime, faceMovement: false, directional: Target != null);
        }

        // Tab: the next living mob farther than the current target within
        // 45 m, wrapping around to the nearest one.
        private void CycleTarget()
        {
            ExplorationMob next = null;
            // -1 when there is no target, so any mob in range beats it and the closest is taken.
            float bestDist = Target ? Vector3.Distance(transform.position, Target.transform.position) : -1f;
            float soonest = float.MaxValue;
            float nearestDist = float.MaxValue;
            ExplorationMob nearest = null;
            foreach (ExplorationMob mob in opponents)
            {
                if (!mob || !mob.IsAlive || !mob.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(transform.position, mob.transform.position);
                if (d > 45f) continue;
                if (d < nearestDist) { nearestDist = d; nearest = mob; }
                // Picks the closest mob strictly farther than the current target. With mobs at 5,
                // 12 and 20 m and the target at 12, it chooses 20; with the target at 20, nothing
                // qualifies and it wraps to the nearest (5).
                if (mob != Target && d > bestDist && d < soonest)
                { soonest = d; next = mob; }
            }
            // If the only mob in 45 m is the current target, the wrap selects it again, which
            // SelectMob treats as a deselect outside Priston mode.
            next = next ? next : nearest;
            if (next) SelectMob(next);
            else Notify("Nenhum inimigo por perto");
        }

        /// <summary>
        /// Single reset point for the path: forgets the goal, the stall timer and the marker.
        /// </summary>
        private void ClearDestination()
        {
            destination = null;
            stuckTime = 0f;
            if (marker) { marker.Finish(); marker = null; }
        }

        // Locks the mob hit by the ray, if any.
        public bool SelectTarget(Ray ray)
        {
            // Clears the previous target first, so a miss leaves nothing selected.
            target = null;
            if (Physics.Raycast(ray, out RaycastHit hit, 60f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                target = hit.collider.GetComponentInParent<ExplorationMob>();
            // Checks through Target, so hitting a dead mob or a non-mob collider counts as a miss.
            if (!Target) { Notify("Clique em um inimigo para selecionar"); return false; }
            Notify(target.name + " selecionado · ESPAÇO para atacar");
            ArenaAudio.Play(ArenaSound.Select);
            return true;
        }

        /// <summary>
        /// Animator triggers are skipped safely when no animator is assigned.
        /// </summary>
        private void Play(string trigger) { if (animator) animator.SetTrigger(trigger); }

        /// <summary>
        /// Checks run cheapest first, and only the target, mana, range and line-of-sight failures
        /// post a notice. An active cooldown fails silently, because held keys call this every
        /// frame.
        /// </summary>
        public bool TryCast()
        {
            if (!IsAlive || Won) return false;
            if (!Target) { Notify("Selecione um inimigo com o clique esquerdo"); return false; }
            if (Cooldown > 0f) return false;
            if (mana < BoltCost) { Notify("Mana insuficiente"); return false; }
            // Range 30 m measured between pivots, not aim points.
            if (Vector3.Distance(transform.position, target.transform.position) > 30f)
            { Notify("Alvo distante — aproxime-se"); return false; }
            Vector3 from = transform.position + Vector3.up * 1.1f;
            Vector3 to = target.AimPoint;
            // The line from chest height (1.1 m) to the aim point must be clear or first hit the
            // target's own hierarchy. A linecast that hits nothing also counts as clear.
            if (Physics.Linecast(from, to, out RaycastHit clear, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && clear.collider.GetComponentInParent<ExplorationMob>() != target)
            { Notify("Caminho bloqueado"); return false; }
            // Turns to face the target on the ground plane just before casting, so the bolt's
            // spawn offset along forward points at it.
            Vector3 aim = Vector3.ProjectOnPlane(to - from, Vector3.up);
            if (aim.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(aim);
            // Sustained fire spends about 10.9 mana/s (6 per 0.55 s) against 6/s regeneration
            // offline, so a full bar lasts roughly 20 s of continuous casting.
            mana -= BoltCost;
            Cast("bolt");
            Play("Cast");
            nextSpell = Time.time + 0.55f;
            // Spawned 0.45 m in front of the chest so it does not start inside the caster.
            MagicBolt.Fire(from + transform.forward * 0.45f, target, 35f);
            ArenaAudio.Play(ArenaSound.Cast);
            ImpactFx.Spawn(from, new Color(0.35f, 0.85f, 1f), 0.18f, 0.15f);
            return true;
        }

        // Orbe de luz: a glowing orb floats around you for 30 s, lighting the
        // arena so you see any mob stalking in the dark. 20 MP, 40 s cooldown.
        public bool TryLight()
        {
            // Needs no target; cooldown and duration start together, so the orb expires 10 s
            // before the spell is ready again.
            if (!IsAlive || Won) return false;
            if (LightCooldown > 0f) { Notify("Luz recarregando: " + LightCooldown.ToString("0.0") + "s"); return false; }
            if (mana < LightCost) { Notify("Mana insuficiente"); return false; }
            mana -= LightCost;
            Cast("light");
            Play("Cast");
            nextLight = Time.time + LightCooldownTime;
            // LightLeft reads this, and Respawn clears it together with dismissing the wisp.
            lightUntil = Time.time + LightDuration;
            LightWisp.Summon(transform, LightDuration);
            ArenaAudio.Play(ArenaSound.Select);
            ArenaAudio.Play(ArenaSound.Nova, 0.35f);
            Notify("ORBE DE LUZ — 30 s iluminando a arena");
            return true;
        }

        // Invisibility: cloaks you (translucent, mobs can't see you) for 15 s.
        public bool TryInvisible()
        {
            if (!IsAlive || Won) return false;
            // Recasting while already cloaked is refused without spending mana.
            if (Invisible) { Notify("Você já está invisível: " + Mathf.CeilToInt(InvisibleLeft) + "s"); return false; }
            if (InvisCooldown > 0f) { Notify("Invisibilidade recarregando: " + InvisCooldown.ToString("0.0") + "s"); return false; }
            if (mana < InvisCost) { Notify("Mana insuficiente"); return false; }
            mana -= InvisCost;
            Cast("invisible");
            Play("Cast");
            // The 30 s cooldown counts from the cast, leaving 15 s visible after the 15 s cloak
            // ends.
            nextInvis = Time.time + InvisCooldownTime;
            invisibleUntil = Time.time + InvisDuration;
            ArenaVfxLibrary.CloakPuff(transform.position + Vector3.up * 0.8f, 1.3f);
            ArenaAudio.PlayMedia(m => m.cloakOn);
            Notify("INVISÍVEL — 15 s: os monstros não te veem");
            return true;
        }

        // Swaps in a translucent cloak material while the spell lasts and
        // restores the original materials once it ends.
        private void UpdateCloak()
        {
            // Invisible already reads false when dead or expired, so this one flag drives both
            // swapping in and restoring.
            bool want = Invisible;
            // Without an assigned cloak material nothing is swapped, though Invisible still
            // reports true.
            if (want && !cloaked && cloakMaterial)
            {
                var root = animator ? animator.gameObject : gameObject;
                // Collects renderers under the animator's object when there is one. Only mesh and
                // skinned mesh renderers are taken, skipping particles and lines.
                cloakRenderers = root.GetComponentsInChildren<Renderer>()
                    .Where(r => r is SkinnedMeshRenderer || r is MeshRenderer).ToArray();
                // Saves each renderer's material array by index so the restore can put exactly
                // these back.
                cloakSaved = cloakRenderers.Select(r => r.sharedMaterials).ToArray();
                // A private copy, so animating _Fade does not change the shared asset.
                cloakInstance = new Material(cloakMaterial);
                foreach (Renderer r in cloakRenderers)
                {
                    // Every material slot gets the same cloak instance, keeping the slot count of
                    // each renderer.
                    r.sharedMaterials = Enumerable.Repeat(cloakInstance, r.sharedMaterials.Length).ToArray();
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                cloaked = true;
                cloakSince = Time.time;
            }
            else if (!want && cloaked)
            {
                // Renderers destroyed while cloaked are skipped.
                for (int i = 0; i < cloakRenderers.Length; i++)
                    if (cloakRenderers[i])
                    {
                        cloakRenderers[i].sharedMaterials = cloakSaved[i];
                        cloakRenderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                cloaked = false;
                // The runtime copy is freed here, so each cloak makes a fresh one.
                if (cloakInstance) Destroy(cloakInstance);
                // The reveal sound, puff and notice only play for the living; a Respawn while
                // cloaked also takes this path after health is restored.
                if (IsAlive)
                {
                    ArenaAudio.PlayMedia(m => m.cloakOff);
                    ArenaVfxLibrary.CloakPuff(transform.position + Vector3.up * 0.8f);
                    Notify("Você está visível de novo");
                }
            }
            if (cloaked && cloakInstance)
            {
                // Fades in over 0.35 s from the moment of the swap.
                float intro = Mathf.Clamp01((Time.time - cloakSince) / 0.35f);
                // In the last 3 s the fade flickers between 0.55 and 1, as |sin(9t)| repeats about
                // every 0.35 s.
                float outro = InvisibleLeft < 3f ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 9f)) : 1f;
                cloakInstance.SetFloat("_Fade", intro * outro);
            }
        }

        /// <summary>
        /// Same checks as the portal, but with a 32 m range.
        /// </summary>
        public bool TryIce()
        {
            if (!IsAlive || Won) return false;
            if (!Target) { Notify("Selecione um inimigo para lançar o orbe de gelo"); return false; }
            if (IceCooldown > 0f) { Notify("Orbe de gelo recarregando: " + IceCooldown.ToString("0.0") + "s"); return false; }
            if (mana < IceCost) { Notify("Mana insuficiente"); return false; }
            if (Vector3.Distance(transform.position, Target.transform.position) > 32f)
            { Notify("Alvo distante — aproxime-se"); return false; }
            mana -= IceCost;
            Cast("ice");
            Play("Cast");
            nextIce = Time.time + IceCooldownTime;
            // Damage grows with level: at level 3 it is 55 + 24 = 79.
            IceOrb.Fire(transform.position + Vector3.up * 1.3f + transform.forward * 0.7f, Target, 55 + 8 * Level);
            Notify("ORBE DE GELO — " + Target.name + " vai congelar");
            return true;
        }

        /// <summary>
        /// Unlike Nova, a missing target, a cooldown, low mana or range each post a notice.
        /// </summary>
        public bool TryThunder()
        {
            if (!IsAlive || Won) return false;
            if (!Target) { Notify("Selecione um inimigo para chamar a tempestade"); return false; }
            if (ThunderCooldown > 0f) { Notify("Tempestade de raios recarregando: " + ThunderCooldown.ToString("0.0") + "s"); return false; }
            if (mana < ThunderCost) { Notify("Mana insuficiente"); return false; }
            if (Vector3.Distance(transform.position, Target.transform.position) > 32f)
            { Notify("Alvo distante — aproxime-se"); return false; }
            mana -= ThunderCost;
            Cast("thunder");
            Play("Cast");
            nextThunder = Time.time + ThunderCooldownTime;
            // Scales 9 + 3 × Level (level 2 gives 15) over a 10-second storm on the target.
            ThunderStorm.Cast(ArenaVfxLibrary.Thundercloud, Target, 9 + 3 * Level, 10f);
            Notify("TEMPESTADE DE RAIOS — 10 s sobre " + Target.name);
            return true;
        }

        /// <summary>
        /// The field is placed at the target's position at cast time, not attached to it.
        /// </summary>
        public bool TryPortal()
        {
            if (!IsAlive || Won) return false;
            if (!Target) { Notify("Selecione um inimigo para abrir o portal"); return false; }
            if (PortalCooldown > 0f) { Notify("Portal recarregando: " + PortalCooldown.ToString("0.0") + "s"); return false; }
            if (mana < PortalCost) { Notify("Mana insuficiente"); return false; }
            if (Vector3.Distance(transform.position, Target.transform.position) > 30f)
            { Notify("Alvo distante — aproxime-se"); return false; }
            mana -= PortalCost;
            Cast("portal");
            Play("Cast");
            nextPortal = Time.time + PortalCooldownTime;
            PortalField.Create(Target.transform.position, 18f, 4.2f, 4.2f);
            ArenaAudio.Play(ArenaSound.Portal);
            Notify("PORTAL ARCANO — dano em área");
            return true;
        }

        public bool TryNova()
        {
            // A cooldown or a lost round fails silently; only low mana is reported.
            if (!IsAlive || Won || NovaCooldown > 0f) return false;
            if (mana < NovaCost) { Notify("Mana insuficiente"); return false; }
            mana -= NovaCost;
            Cast("nova");
            Play("Cast");
            nextNova = Time.time + NovaCooldownTime;
            // Hits every living opponent within 6.5 m of the caster for 28; no target is needed
            // and line of sight is not checked.
            foreach (ExplorationMob mob in opponents)
                if (mob && mob.IsAlive && Vector3.Distance(transform.position, mob.transform.position) <= 6.5f)
                    mob.TakeDamage(28f);
            ArenaVfxLibrary.NovaBurst(transform.position + Vector3.up * 0.3f);
            ImpactFx.Spawn(transform.position + Vector3.up * 0.2f, new Color(0.45f, 0.7f, 1f), 0.9f, 0.4f);
            ArenaAudio.Play(ArenaSound.Nova);
            Notify("NOVA ARCANA — dano em volta");
            return true;
        }

        /// <summary>
        /// Cooldown fails silently like Nova's.
        /// </summary>
        public bool TryHeal()
        {
            if (!IsAlive || Won || HealCooldown > 0f) return false;
            if (mana < HealCost) { Notify("Mana insuficiente"); return false; }
            // The event reports this spell as "storm", not "heal".
            mana -= HealCost;
            Cast("storm");
            Play("Cast");
            nextHeal = Time.time + HealCooldownTime;
            // Offline health is refilled locally; online the next ApplyServerVitals overwrites
            // whatever was set here.
            health = MaxHealth;
            ArenaVfxLibrary.HealBurst(transform);
            ImpactFx.Spawn(transform.position + Vector3.up, new Color(0.4f, 1f, 0.5f), 0.6f, 0.4f);
            // Passes a snapshot array of the roster, so later roster changes do not affect the
            // running storm.
            ArcaneStorm.Cast(transform.position, opponents.ToArray());
            Notify("TEMPESTADE ARCANA — vida cheia e inimigos fulminados");
            return true;
        }

        /// <summary>
        /// Later messages replace earlier ones and restart the 2-second display.
        /// </summary>
        public void Notify(string message) { notice = message; noticeUntil = Time.time + 2f; }

        public void TakeDamage(float amount)
        {
            // Online, health is the server's word; local hits are ignored.
            if (NetworkWorld.Active) return;
            // Damage after the round is won is ignored, so a late projectile cannot kill during
            // the pause.
            if (!IsAlive || Won) return;
            // Health is floored at zero, so overkill damage never goes negative.
            health = Mathf.Max(0f, health - amount);
            hurtUntil = Time.time + 0.3f;
            ArenaAudio.Play(ArenaSound.Hurt);
            if (health > 0f) Play("Hit");
            // On death: drop the target and free the cursor so the player can use menus.
            if (!IsAlive)
            {
                target = null;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                if (animator) animator.SetBool("Dead", true);
            }
        }

        // Camera-relative movement on the ground plane.
        public void Move(Vector2 input, bool running, float deltaTime)
        {
            // Clamped again because Move is public and callers may pass unnormalised input.
            input = Vector2.ClampMagnitude(input, 1f);
            // The camera's forward flattened onto the ground; the cross product with up gives its
            // right, so W follows the view and D strafes right of it.
            Vector3 cameraForward = Vector3.ProjectOnPlane(cameraTransform.forward, Vector3.up).normalized;
            MoveWorld(cameraForward * input.y + Vector3.Cross(Vector3.up, cameraForward) * input.x,
                running, deltaTime, faceMovement: true, directional: Target != null);
        }

        /// <summary>
        /// Shared mover for every control scheme. It sets animator blend inputs, turns the body,
        /// applies gravity, moves the controller, and measures the speed actually achieved.
        /// </summary>
        private void MoveWorld(Vector3 direction, bool running, float deltaTime, bool faceMovement, bool directional)
        {
            if (animator)
            {
                // Strafing: the facing is held on the target independently of
                // the travel direction.
                animator.SetBool("Strafe", directional);
                // Direction relative to the body, damped over 0.08 s, so strafe blends show
                // sideways and backward motion against the facing.
                Vector3 local = direction.sqrMagnitude > 0.0001f
                    ? transform.InverseTransformDirection(direction.normalized) : Vector3.zero;
                animator.SetFloat("MoveX", local.x, 0.08f, deltaTime);
                animator.SetFloat("MoveZ", local.z, 0.08f, deltaTime);
            }
            // A live target overrides the facing, so the body keeps looking at it while moving in
            // any direction.
            Vector3 facing = faceMovement ? direction : Vector3.zero;
            if (Target)
            {
                Vector3 toTarget = Vector3.ProjectOnPlane(Target.transform.position - transform.position,
                    Vector3.up);
                if (toTarget.sqrMagnitude > 0.01f) facing = toTarget;
            }
            // Frame-rate independent turning: the step is 1 − e^(−k·dt). At 60 fps with k = 12
            // that is about 18 % of the remaining angle per frame; with a target, k = 16 turns
            // faster.
            if (facing.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(facing), 1f - Mathf.Exp(-(Target ? 16f : 12f) * deltaTime));
            // Gravity over the terrain — without it you ran in place over the
            // descent into a valley (the controller kept its 0 vertical speed).
            if (body.isGrounded && verticalSpeed < 0f) verticalSpeed = -2f;
            // Falls at 22 units/s² up to a terminal speed of 35 units/s.
            verticalSpeed = Mathf.Max(verticalSpeed - 22f * deltaTime, -35f);
            Vector3 beforeMove = transform.position;
            // Vertical speed goes through the same Move call, so horizontal and vertical motion
            // get one collision pass.
            body.Move((direction * (running ? runSpeed : walkSpeed) * SpeedMultiplier
                       + Vector3.up * verticalSpeed) * deltaTime);
            // Speed is measured from the actual displacement, so walls and slopes lower it, and
            // the animator sees real progress rather than input.
            float actualSpeed = Vector3.ProjectOnPlane(transform.position - beforeMove,
                Vector3.up).magnitude / Mathf.Max(deltaTime, 0.0001f);
            groundSpeed = actualSpeed;
            groundSpeedAt = Time.time;
            // Mounted zeroes only the animator's speed; GroundSpeed above still reports the
            // measured value.
            if (Mounted) actualSpeed = 0f;
            if (animator)
            {
                // The strafe rate runs 1–2.8 with speed / 4.6. Otherwise it rises from 1 at 2
                // units/s to 2 at 12.4. For walking speed 6.8: (6.8 − 2) / 10.4 ≈ 0.46, giving a
                // rate of about 1.46.
                animator.SetFloat("Speed", actualSpeed * 0.62f, 0.12f, deltaTime);
                animator.SetFloat("AnimRate",
                    directional
                        ? Mathf.Clamp(actualSpeed / 4.6f, 1f, 2.8f)
                        : Mathf.Lerp(1f, 2f, Mathf.InverseLerp(2f, 12.4f, actualSpeed)),
                    0.12f, deltaTime);
            }
        }

        /// <summary>
        /// Random ground spot for a wave extra. Up to 40 tries, then an unchecked fallback.
        /// </summary>
        private Vector3 SpawnPoint()
        {
            for (int i = 0; i < 40; i++)
            {
                // Solid ground AND clear of every mob already placed this round.
                float angle = Random.Range(0f, Mathf.PI * 2f);
                // Tries a ring 14–32 m around the world origin, not around the player.
                float radius = Random.Range(14f, 32f);
                // The probe starts at height 60 and casts 120 down, so ground between about +60
                // and -60 can be found.
                Vector3 probe = new(Mathf.Cos(angle) * radius, 60f, Mathf.Sin(angle) * radius);
                // Ground tilting under about 37° (normal.y at least 0.8), not an obstacle or mob,
                // and at least 10 m from the player.
                if (Physics.Raycast(probe, Vector3.down, out RaycastHit ground, 120f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && ground.normal.y >= 0.8f
                    && !ground.collider.GetComponentInParent<ArenaObstacle>()
                    && !ground.collider.GetComponentInParent<ExplorationMob>()
                    && Vector3.Distance(ground.point, transform.position) >= 10f)
                {
                    // Also at least 6 m from every active opponent already placed, so the extras
                    // spawned by one ResetRound spread out.
                    bool clear = true;
                    foreach (ExplorationMob mob in opponents)
                        if (mob && mob.gameObject.activeInHierarchy
                            && Vector3.Distance(mob.transform.position, ground.point) < 6f)
                        { clear = false; break; }
                    // Room for a big creature above the spawn point.
                    if (clear && !Physics.CheckSphere(ground.point + Vector3.up * 1.6f, 1.1f,
                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                        return ground.point + Vector3.up * 0.1f;
                }
            }
            // After 40 failures the mob goes on the 18 m ring at height 0.5, with no ground or
            // overlap checks.
            float fallback = Random.Range(0f, Mathf.PI * 2f);
            return new Vector3(Mathf.Cos(fallback) * 18f, 0.5f, Mathf.Sin(fallback) * 18f);
        }

        private void Cast(string spell)
        {
            // Position falls back to the caster when there is no live target.
            SpellCast?.Invoke(spell, Target ? Target.transform.position : transform.position);
        }

        /// <summary>
        /// Tame requests go to the server only after the local checks: online, a target selected,
        /// not a cyclops, and under half health.
        /// </summary>
        public void TryTame()
        {
            if (!NetworkWorld.Connected)
            { Notify("Domar só funciona online: entre pelo servidor Localhost"); return; }
            ExplorationMob foe = Target;
            if (!foe) { Notify("Selecione um dragão (clique nele ou TAB)"); return; }
            if (foe.Kind == "cyclops") { Notify("Só dragões podem ser domados"); return; }
            // Health must be strictly below 50 %. At 120 of 200 the notice shows 60 % and no
            // request is sent.
            if (foe.Health >= foe.MaxHealth * 0.5f)
            { Notify("Enfraqueça o dragão: " + Mathf.CeilToInt(100f * foe.Health / foe.MaxHealth) + "% de vida, precisa de menos de 50%"); return; }
            NetworkWorld.Instance.RequestTame(foe.NetworkId);
        }

        public void ToggleMount()
        {
            // The mount toggle itself is decided by the server; locally only the connection is
            // checked.
            if (!NetworkWorld.Connected)
            { Notify("Montaria só funciona online: entre pelo servidor Localhost"); return; }
            NetworkWorld.Instance.RequestMount();
        }

        // Online, the server owns vitals, level and respawns — the client only
        // mirrors them and replays the hit and death poses.
        public void ApplyServerVitals(float hp, float mp, int newLevel, float maxHp = 0f)
        {
            // Captured before the update so death and revival transitions and damage taken can be
            // detected against the new values.
            bool wasAlive = IsAlive;
            float before = health;
            // A maxHp of zero or less keeps the current maximum, and health is clamped to
            // whichever maximum applies.
            if (maxHp > 0f) MaxHealth = maxHp;
            health = Mathf.Clamp(hp, 0f, MaxHealth);
            mana = Mathf.Clamp(mp, 0f, MaxMana);
            // Level never drops below 1, even if the server sends zero.
            Level = Mathf.Max(1, newLevel);
            // Same death handling as offline TakeDamage. A revival from the server clears the Dead
            // pose.
            if (wasAlive && !IsAlive)
            {
                target = null;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                if (animator) animator.SetBool("Dead", true);
            }
            else if (!wasAlive && IsAlive && animator) animator.SetBool("Dead", false);
            // Any drop in health replays the hurt flash and sound; the hit pose plays only if the
            // player survived.
            if (health < before)
            {
                hurtUntil = Time.time + 0.3f;
                ArenaAudio.Play(ArenaSound.Hurt);
                if (IsAlive) Play("Hit");
            }
        }

        public void PlaceAt(Vector3 position, float yaw)
        {
            ClearDestination();
            // The controller is disabled while the transform is written, so it cannot undo the
            // teleport; the click path and fall speed are reset as well.
            body.enabled = false;
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            body.enabled = true;
            verticalSpeed = 0f;
        }

        // Replay death, offline: back to full vitals at the spawn point.
        public void Respawn()
        {
            // Resets animator triggers too, so a hit or cast queued before death does not play
            // after revival.
            ClearDestination();
            if (animator)
            {
                animator.SetBool("Dead", false);
                animator.ResetTrigger("Hit");
                animator.ResetTrigger("Cast");
            }
            // Same disable, move, enable order as PlaceAt, back to the position recorded in Awake.
            body.enabled = false;
            transform.position = spawn;
            body.enabled = true;
            verticalSpeed = 0f;
            health = MaxMana;
            mana = MaxMana;
            target = null;
            // Every spell is ready again straight after a respawn.
            nextSpell = 0f; nextPortal = 0f; nextNova = 0f; nextHeal = 0f;
            nextThunder = 0f; nextIce = 0f;
            // invisibleUntil is cleared before calling UpdateCloak, so the original materials come
            // back now, even though Update skips UpdateCloak while dead.
            nextInvis = 0f; invisibleUntil = 0f; UpdateCloak();
            nextLight = 0f; lightUntil = 0f; LightWisp.Dismiss();
        }

        public void ResetRound(bool nextLevel = false)
        {
            // Online: the server decides what dying costs — no arena to reset.
            if (NetworkWorld.Active) { if (!IsAlive) NetworkWorld.Instance.RequestRespawn(); return; }
            // Removes every projectile and field in the scene, the enemies' bolts included, so
            // nothing from the last wave hits the new one.
            foreach (MagicBolt bolt in Object.FindObjectsByType<MagicBolt>(FindObjectsSortMode.None))
                Destroy(bolt.gameObject);
            foreach (EnemyMagicBolt bolt in Object.FindObjectsByType<EnemyMagicBolt>(FindObjectsSortMode.None))
                Destroy(bolt.gameObject);
            foreach (PortalField field in Object.FindObjectsByType<PortalField>(FindObjectsSortMode.None))
                Destroy(field.gameObject);
            foreach (ThunderStorm storm in Object.FindObjectsByType<ThunderStorm>(FindObjectsSortMode.None))
                Destroy(storm.gameObject);
            foreach (IceOrb orb in Object.FindObjectsByType<IceOrb>(FindObjectsSortMode.None))
                Destroy(orb.gameObject);
            // Throw out the previous wave's extras before spawning the next.
            for (int i = templates.Length; i < opponents.Count; i++)
            {
                // Extras are deactivated first so they vanish this frame, since Destroy only takes
                // effect at the end of the frame.
                if (opponents[i]) { opponents[i].gameObject.SetActive(false); Destroy(opponents[i].gameObject); }
            }
            // The roster goes back to the templates alone; extras for the new wave are appended
            // below.
            opponents.Clear();
            opponents.AddRange(templates);
            // Advancing keeps the static kill and score counters; a full reset sets level and
            // counters back to the start.
            if (nextLevel) Level++;
            else { Level = 1; ExplorationMob.Defeated = 0; ExplorationMob.Score = 0; }
            // The player respawns before extras spawn, so SpawnPoint's 10 m check measures from
            // the spawn point.
            Respawn();
            // Cleared so the Won branch arms a fresh 4.5 s timer when this wave is cleared.
            nextLevelAt = 0f;
            foreach (ExplorationMob mob in templates) mob.ResetMob(Level);
            // New wave: a few extra creatures, a bit faster and tougher than the last.
            int total = Mathf.Min(templates.Length + (Level - 1) * 2, 20);
            for (int i = templates.Length; i < total; i++)
            {
                Vector3 at = SpawnPoint();
                // Extras cycle through the templates in order and face the world origin, which
                // SpawnPoint's ring surrounds.
                var extra = Object.Instantiate(templates[i % templates.Length], at,
                    Quaternion.LookRotation(-new Vector3(at.x, 0f, at.z)));
                // Numbered by roster position (i + 1), so extra names stay unique within a wave.
                extra.name = templates[i % templates.Length].name + " " + (i + 1);
                extra.ResetMob(Level);
                opponents.Add(extra);
                ArenaVfxLibrary.MobSpawn(extra.transform.position);
            }
            // The HUD rebuilds its enemy display for the new roster.
            GetComponent<ArenaHud>()?.RefreshEnemies();
            Notify("LEVEL " + Level + " — " + total + " inimigos, mais rápidos e fortes");
        }
    }
}
