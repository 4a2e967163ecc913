/*
 * Drives one enemy in the exploration scene, either by its own AI or by positions and health
 * pushed from the network. All enabled mobs sit in a shared static list, which is used to spread
 * aggro to neighbours, to spread ranged mobs evenly around the player and to push mobs apart.
 * Locally, each frame Update picks one state in priority order: waiting for the world,
 * network-driven, dead, trapped, player hidden, returning home, idle, then chasing and attacking.
 * ResetMob sets the level-scaled stats and must run before local combat, since speed, damage,
 * attack interval and projectile speed are only set there. ApplyNetwork instead overwrites
 * position and health and replays death or revival when health crosses zero.
 */
using System.Collections.Generic;
using MeldeMex.Net;
using UnityEngine;

namespace MeldeMex
{
[RequireComponent(typeof(CharacterController))]
public sealed class ExplorationMob : MonoBehaviour
{
    [SerializeField] string tileId = "t11";
    [SerializeField] string kind = string.Empty;
    private float lastNetworkTime;
    public string NetworkId { get; private set; }
    public string Kind => kind;
    /// <summary>
    /// Builds the id as tile plus ":" plus kind, the same form Awake uses when kind is already set.
    /// </summary>
    public void ConfigureNetworkIdentity(string tile, string mobKind) { tileId = tile; kind = mobKind; NetworkId = tile + ":" + mobKind; }
    public float Health = 100f;
    public float MaxHealth { get; private set; } = 100f;
    public float LastDamage { get; private set; }
    public float HitTime { get; private set; } = -10f;

    /// <summary>
    /// Shared by every mob. TakeDamage adds 100 × level per kill, while ApplyNetwork adds a flat
    /// 100.
    /// </summary>
    public static int Defeated, Score;
    /// <summary>
    /// Holds every enabled mob. OnEnable and OnDisable keep it current, so deactivated corpses drop
    /// out.
    /// </summary>
    static readonly List<ExplorationMob> Pack = new List<ExplorationMob>();

    public bool IsAlive => Health > 0f;
    public Animator animator;
    public float meleeReach;
    public int boltStyle;

    ExplorerController player;
    CharacterController body;
    Vector3 spawn;
    Quaternion rotation;
    float nextAttack, verticalSpeed, moveSpeed, spellDamage, attackInterval, projectileSpeed;
    float deathAt, nextHitAnim, trappedUntil, strikeAt;
    bool aggro, returning;
    float nextWander;
    Vector3 wanderTo;
    LineRenderer selection;

    /// <summary>
    /// Without a controller the aim point falls back to 1 m above the pivot.
    /// </summary>
    public Vector3 AimPoint => transform.position + Vector3.up * (body ? body.center.y : 1f);
    public float PickRadius => body ? body.radius : 0.36f;
    public float HeadHeight => body ? body.center.y + body.height * .5f + .35f : 2.35f;
    public bool Aggroed => aggro;

    public void Aggro(bool social = false)
    {
        // Returns early if already aggroed. That guard ends the chain when neighbours call back
        // into each other through the loop below.
        if (aggro || returning || !IsAlive || player && player.Invisible) return;
        aggro = true;
        // Delays the first attack by 0.6–1.4 s but never moves an earlier-scheduled later attack
        // forward.
        nextAttack = Mathf.Max(nextAttack, Time.time + Random.Range(0.6f, 1.4f));
        if (!social && player) player.Notify(name + " entrou em combate!");
        // Pulls in living pack members within socialRadius (10 m by default). Social calls skip
        // the notification, so only the first mob announces combat.
        foreach (var b in Pack)
            if (b && b != this && b.IsAlive
                && Vector3.Distance(b.transform.position, transform.position) <= socialRadius) b.Aggro(true);
    }

    void Roam(bool home)
    {
        // Every 3.5–7 s it picks a new wander point within 3.5 m of the spawn. Homeward trips
        // ignore it.
        if (!home && Time.time >= nextWander) { nextWander = Time.time + Random.Range(3.5f, 7f); Vector2 r = Random.insideUnitCircle * 3.5f; wanderTo = spawn + new Vector3(r.x, 0, r.y); }
        Vector3 goal = home ? spawn : wanderTo;
        Vector3 d = Vector3.ProjectOnPlane(goal - transform.position, Vector3.up);
        float m = d.magnitude;
        // Going home, it stops within 1.5 m and moves at 110 % of moveSpeed. Wandering, it stops
        // within 0.5 m and moves at 30 %.
        float s = m > (home ? 1.5f : 0.5f) ? moveSpeed * (home ? 1.1f : 0.3f) : 0f;
        Vector3 dir = m > 0.01f ? d / m : Vector3.zero;
        if (s > 0f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 5f);
        // Gravity, shared with the trapped and chase branches: grounded mobs are held at -2 m/s,
        // otherwise they accelerate 22 m/s² down to a -30 m/s cap.
        if (body.isGrounded && verticalSpeed < 0f) verticalSpeed = -2f;
        verticalSpeed = Mathf.Max(-30f, verticalSpeed - 22f * Time.deltaTime);
        body.Move((dir * s + Vector3.up * verticalSpeed) * Time.deltaTime);
        animator.SetFloat("Speed", s, .15f, Time.deltaTime);
        // Arriving home ends the return and refills health to MaxHealth.
        if (home && m <= 1.5f) { returning = false; Health = MaxHealth; }
    }

    public bool Trapped => Time.time < trappedUntil;
    /// <summary>
    /// Only extends a trap. A shorter duration never cuts an active one short.
    /// </summary>
    public void Trap(float until) { trappedUntil = Mathf.Max(trappedUntil, until); }

    void OnEnable() { if (!Pack.Contains(this)) Pack.Add(this); }
    void OnDisable() { Pack.Remove(this); }


    Vector3 Goal(Vector3 delta, float distance)
    {
        Vector3 a = player.transform.position;
        if (meleeReach > 0f)
            return distance > .01f ? a - delta / distance * meleeReach * .85f : transform.position;
        int i = 0, n = 0;
        // Ranks this mob among the living, aggroed ranged mobs so each gets its own slot on the
        // ring.
        foreach (var m in Pack) if (m && m.IsAlive && m.aggro && !(m.meleeReach > 0f)) { if (m == this) i = n; n++; }
        // Slots are spaced 360/n degrees apart, starting behind the player's facing and turning 9°
        // per second. With three ranged mobs, the one ranked i = 1 sits 120° from i = 0.
        float angle = (player.transform.eulerAngles.y + 180f + Time.time * 9f + i * 360f / Mathf.Max(1, n)) * Mathf.Deg2Rad;
        // ringOffset is 0, 0.6, 1.2 or 1.8, so ring radii vary from 6.5 to 8.3 m.
        float radius = 6.5f + ringOffset;
        return a + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * radius;
    }

    Vector3 Separation()
    {
        Vector3 push = Vector3.zero;
        foreach (var m in Pack)
        {
            if (!m || m == this || !m.IsAlive) continue;
            Vector3 d = Vector3.ProjectOnPlane(transform.position - m.transform.position, Vector3.up);
            float reach = body.radius + m.PickRadius + 1f, dist = d.magnitude;
            // The push grows linearly as mobs overlap. With two 0.5 m radii, reach is 2 m; at 1 m
            // apart, each is pushed with strength (2 − 1) / 2 = 0.5.
            if (dist < reach && dist > .01f) push += d / dist * (reach - dist) / reach;
        }
        return push;
    }

    float ringOffset;

    void Awake()
    {
        ringOffset = Random.Range(0, 4) * .6f;
        body = GetComponent<CharacterController>();
        spawn = transform.position;
        rotation = transform.rotation;
        // NetworkId stays unset here when kind is empty.
        if (kind != "") NetworkId = tileId + ":" + kind;
    }

    void Start()
    {
        // The player is looked up once. If none exists, Update stops at the player check every
        // frame.
        player = Object.FindAnyObjectByType<ExplorerController>();
        Transform t = transform.Find("Target ring");
        // Reuses an existing "Target ring" child or creates one, then draws a 64-point circle in
        // local space 0.3 m outside the controller radius.
        GameObject r = t ? t.gameObject : new GameObject("Target ring");
        r.transform.SetParent(transform, false);
        selection = r.GetComponent<LineRenderer>();
        if (!selection) selection = r.AddComponent<LineRenderer>();
        selection.useWorldSpace = false; selection.loop = true; selection.positionCount = 64;
        selection.widthMultiplier = .055f; selection.sharedMaterial = MagicBolt.GlowMaterial;
        selection.startColor = selection.endColor = new Color(1f, .77f, .22f);
        for (int i = 0; i < 64; i++) { float a = i * Mathf.PI * 2 / 64; selection.SetPosition(i, new Vector3(Mathf.Cos(a) * (body.radius + .3f), .065f, Mathf.Sin(a) * (body.radius + .3f))); }
    }

    void Update()
    {
    // Mobs freeze until the chunk world reports it is ready.
    if (DemoChunkWorld.Active && !DemoChunkWorld.Instance.Ready) { if (animator) animator.SetFloat("Speed", 0f); return; }
        // In network mode, movement and health come from ApplyNetwork. Update only shows the
        // target ring and hides the corpse once the death delay has passed.
        if (NetworkWorld.Active) { if (selection) selection.enabled = player && player.Target == this && IsAlive; if (!IsAlive && deathAt > 0f && Time.time >= deathAt) { deathAt = 0f; gameObject.SetActive(false); } return; }
        // Dead mobs are deactivated 1.9 s after death (deathAt is set in TakeDamage and
        // ApplyNetwork).
        if (!IsAlive) { selection.enabled = false; if (deathAt > 0f && Time.time >= deathAt) { deathAt = 0f; gameObject.SetActive(false); } return; }
        if (!player) return;
        selection.enabled = player.Target == this;
        if (!player.IsAlive || player.Won) { animator.SetFloat("Speed", 0f); return; }

        Vector3 delta = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up);
        float distance = delta.magnitude;

        // While trapped, the mob only turns to face the player and falls. Any pending smash is
        // cancelled, and the next attack is kept at least 0.4 s away.
        if (Trapped)
        {
            if (delta.sqrMagnitude > .01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(delta), Time.deltaTime * 7f);
            if (body.isGrounded && verticalSpeed < 0f) verticalSpeed = -2f;
            verticalSpeed = Mathf.Max(-30f, verticalSpeed - 22f * Time.deltaTime);
            strikeAt = 0f;
            body.Move(Vector3.up * verticalSpeed * Time.deltaTime);
            animator.SetFloat("Speed", 0f, .05f, Time.deltaTime);
            nextAttack = Mathf.Max(nextAttack, Time.time + 0.4f);
            return;
        }
        // The player is hidden: the mob roams until it is revealed.
        if (player.Invisible) { if (aggro) { aggro = false; strikeAt = 0f; } Roam(false); return; }
        if (returning)
        {
            Roam(true);
            return;
        }

        if (!aggro)
        {
            // Melee mobs notice the player at 87 % of aggroRadius, which is 13.05 m with the
            // default 15. A clear line of sight is also required.
            if (distance <= aggroRadius * (meleeReach > 0f ? .87f : 1f) && HasLineOfSight()) Aggro(false);
            else { Roam(false); return; }
        }
        else if (Vector3.Distance(player.transform.position, spawn) > leash)
        {
            aggro = false; returning = true; strikeAt = 0f;
            Roam(true);
            return;
        }

        Vector3 along = Vector3.ProjectOnPlane(Goal(delta, distance) - transform.position, Vector3.up);
        float toG = along.magnitude;
        // Full speed far from the goal, easing off linearly inside 1.5 m.
        Vector3 move = toG > .01f ? along / toG * Mathf.Clamp01(toG / 1.5f) : Vector3.zero;
        if (meleeReach > 0f && distance <= meleeReach) move = Vector3.zero;
        move += Separation() * 1.4f;                                       // no mob is ever a wall
        if (meleeReach <= 0f && distance < 4.5f && distance > .01f)
            move -= delta / distance * ((4.5f - distance) / 4.5f) * 1.6f;  // ranged mobs back off
        move = Vector3.ClampMagnitude(move, 1f);
        // Runs 25 % faster while more than 6 m from its goal.
        float speed = move.magnitude * moveSpeed * (toG > 6f ? 1.25f : 1f);
        Vector3 direction = move.sqrMagnitude > .0001f ? move.normalized : Vector3.zero;
        // Ranged mobs face their travel direction when moving fast and more than 3 m from their
        // slot. Otherwise every mob faces the player.
        Vector3 face = meleeReach <= 0f && speed > .5f && toG > 3f ? direction : delta;
        if (face.sqrMagnitude > .01f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(face), Time.deltaTime * 8f);
        if (body.isGrounded && verticalSpeed < 0f) verticalSpeed = -2f;
        verticalSpeed = Mathf.Max(-30f, verticalSpeed - 22f * Time.deltaTime);
        body.Move((direction * speed + Vector3.up * verticalSpeed) * Time.deltaTime);
        animator.SetFloat("Speed", speed, .12f, Time.deltaTime);

        // Resolves a smash queued 0.6 s earlier by the windup. It hits only if the player is still
        // within reach + 1.3 m, for 2.2 × spellDamage (16.5 at level 1).
        if (strikeAt > 0f && Time.time >= strikeAt)
        {
            strikeAt = 0f;
            ArenaVfxLibrary.SmashImpact(transform.position + transform.forward * meleeReach);
            ExplorerCamera.Shake(.28f);
            ArenaAudio.Play(ArenaSound.Smash, 1f);
            if (distance <= meleeReach + 1.3f) player.TakeDamage(spellDamage * 2.2f);
        }
        bool facing = Vector3.Angle(transform.forward, delta) < 45f;
        // Melee mobs attack within reach + 0.6 m. Ranged mobs need the player within 18 m, within
        // 45° of their facing and in clear sight.
        if (meleeReach > 0f
            ? distance <= meleeReach + .6f && Time.time >= nextAttack
            : (distance <= 18f && facing && Time.time >= nextAttack && HasLineOfSight()))
        {
            if (meleeReach > 0f)
            {
                // The melee cooldown is 1.4 × attackInterval. The early return leaves the damage
                // to the delayed strike above.
                nextAttack = Time.time + attackInterval * 1.4f;
                strikeAt = Time.time + 0.6f;
                if (animator) animator.SetTrigger("Cast");
                ArenaVfxLibrary.SmashWindup(transform, meleeReach);
                return;
            }
            // The ranged cooldown is the attack interval plus a random 1–3 s.
            nextAttack = Time.time + attackInterval + Random.Range(1f, 3f);
            Vector3 from = AimPoint + transform.forward * (body.radius + 0.35f);
            Vector3 to = player.transform.position + Vector3.up * 0.9f;
            if (animator) animator.SetTrigger("Cast");
            EnemyMagicBolt.Fire(from, to, spellDamage, projectileSpeed, boltStyle);
            ArenaAudio.Play(ArenaSound.EnemyAttack, 1f);
        }
    }

    bool HasLineOfSight()
    {
        Vector3 from = AimPoint, to = player.transform.position + Vector3.up * 0.9f;
        // Skips layer 2 and trigger colliders. Sight counts as clear when nothing is hit or the
        // first hit belongs to the player.
        return !Physics.Linecast(from, to, out RaycastHit hit, ~(1 << 2), QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponentInParent<ExplorerController>();
    }

    public void TakeDamage(float damage)
    {
        // In network mode, local hits do nothing. Health only changes through ApplyNetwork.
        if (NetworkWorld.Active) return;
        if (!IsAlive) return;
        LastDamage = damage;
        HitTime = Time.time;
        Health = Mathf.Max(0f, Health - damage);
        // Any hit cancels a trip home and starts combat, which also alerts nearby pack members.
        returning = false;
        Aggro();
        // The hit reaction animation plays at most once every 0.5 s.
        if (Health > 0f && animator && Time.time >= nextHitAnim)
        {
            nextHitAnim = Time.time + 0.5f;
            animator.SetTrigger("Hit");
        }
        if (Health <= 0f)
        {
            if (animator)
            {
                animator.SetBool("Dead", true);
                animator.SetFloat("Speed", 0f);
            }
            deathAt = Time.time + 1.9f;
            // Turning off the controller takes the corpse out of movement collisions. Update
            // deactivates it once deathAt passes.
            body.enabled = false;
            selection.enabled = false;
            Defeated++;
            Score += 100 * level;
            ArenaAudio.Play(ArenaSound.EnemyDown, 1f);
            ArenaVfxLibrary.MobDeath(transform.position + Vector3.up * 0.4f, 1f + body.radius);
            ImpactFx.Spawn(AimPoint, new Color(1f, 0.75f, 0.25f), 0.75f, 0.35f);
        }
    }

    public void ResetMob(int newLevel)
    {
        gameObject.SetActive(true);
        deathAt = 0f;
        if (animator)
        {
            animator.SetBool("Dead", false);
            animator.ResetTrigger("Hit");
            animator.ResetTrigger("Cast");
        }
        // The controller is switched off around the teleport so the new position is applied
        // directly.
        body.enabled = false;
        transform.SetPositionAndRotation(spawn, rotation);
        body.enabled = true;
        level = newLevel;
        // Level 1 gives 100 health, moveSpeed 2.86, 7.5 damage, a 2.06 s interval and 15
        // projectile speed. The interval bottoms out at 0.8 s from level 15 on.
        Health = MaxHealth = 70f + 30f * level;
        moveSpeed = (1.25f + 0.18f * level) * 2f;
        spellDamage = 5f + 2.5f * level;
        attackInterval = Mathf.Max(0.8f, 2.15f - 0.09f * level);
        projectileSpeed = 14.2f + 0.8f * level;
        trappedUntil = 0f; strikeAt = 0f;
        aggro = false; returning = false; nextWander = 0f;
        verticalSpeed = 0f;
        nextAttack = Time.time + Random.Range(0.8f, 1.7f);
        HitTime = -10f;
    }

    public void ApplyNetwork(string id, Vector3 position, float hp, float maxHp)
    {
        NetworkId = id;
        // An inactive mob reported dead stays hidden. A living report reactivates it.
        if (!gameObject.activeSelf)
        {
            if (hp <= 0f) return;
            gameObject.SetActive(true);
        }
        if (!body) body = GetComponent<CharacterController>();
        bool wasAlive = Health > 0f; Vector3 from = transform.position;
        // Each update closes 55 % of the gap to the reported position, smoothing jumps between
        // packets.
        body.enabled = false; transform.position = Vector3.Lerp(from, position, .55f); body.enabled = true;
        Vector3 face = Vector3.ProjectOnPlane(position - from, Vector3.up); if (face.sqrMagnitude > .01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(face), Mathf.Clamp01(Time.deltaTime * 8f));
        // Animation speed is 0.62 × the distance moved divided by the time since the last packet.
        // That time is at least 0.05 s, and 0.1 s is used for the first packet.
        float elapsed = lastNetworkTime > 0f ? Mathf.Max(.05f, Time.time - lastNetworkTime) : .1f; lastNetworkTime = Time.time; if (animator) animator.SetFloat("Speed", Vector3.Distance(from, transform.position) / elapsed * .62f);
        MaxHealth = Mathf.Max(1f, maxHp);
        Health = Mathf.Clamp(hp, 0f, MaxHealth);
        // A drop from alive to zero replays the local death effects but leaves the controller
        // enabled and adds a flat 100 points.
        if (wasAlive && Health <= 0f)
        {
            if (animator) { animator.SetBool("Dead", true); animator.SetFloat("Speed", 0f); }
            deathAt = Time.time + 1.9f;
            Defeated++;
            Score += 100;
            ArenaAudio.Play(ArenaSound.EnemyDown, 1f);
            ArenaVfxLibrary.MobDeath(transform.position + Vector3.up * 0.4f, 1f + body.radius);
        }
        else if (!wasAlive && Health > 0f)
        {
            deathAt = 0f;
            if (animator) animator.SetBool("Dead", false);
        }
    }

    /// <summary>
    /// Stays 1 until ResetMob sets it, and feeds the score per kill.
    /// </summary>
    int level = 1;
    public float aggroRadius = 15f, socialRadius = 10f, leash = 40f;
}
}
