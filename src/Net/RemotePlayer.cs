using TMPro;
using UnityEngine;

namespace MeldeMex.Net
{
    // Another adventurer, drawn on this client. The server owns the truth; this just follows it.
    public sealed class RemotePlayer : MonoBehaviour
    {
        /// <summary>
        /// Held by reference and read every frame, so the avatar follows whatever is in the
        /// PlayerState object passed to Spawn. Nothing here copies its fields.
        /// </summary>
        PlayerState state;
        Animator animator;
        TextMeshPro plate;
        Renderer[] renderers;
        bool hidden;
        MountRider rider;

        /// <summary>
        /// Empty string while there is no state.
        /// </summary>
        public string DisplayName => state == null ? "" : state.name;

        // Velocity carries the smoothing across frames.
        Vector3 velocity;

        // A copy of the hero's body, so another adventurer is never a placeholder.
        public static RemotePlayer Spawn(GameObject heroVisual, PlayerState state)
        {
            GameObject root = new GameObject("Player " + state.name);
            root.transform.SetPositionAndRotation(new Vector3((float)state.x, (float)state.y, (float)state.z),
                Quaternion.Euler(0f, (float)state.ry, 0f));
            RemotePlayer player = root.AddComponent<RemotePlayer>();
            player.state = state;

            if (heroVisual)
            {
                GameObject body = Object.Instantiate(heroVisual, root.transform);
                body.name = "Model";
                // Re-apply the hero model's local offset, rotation and scale, so the copy sits
                // under the root the way the model sits under the hero.
                body.transform.localPosition = heroVisual.transform.localPosition;
                body.transform.localRotation = heroVisual.transform.localRotation;
                body.transform.localScale = heroVisual.transform.localScale;
                // Every piece, inactive ones included, goes to layer 0, so whatever layer the
                // hero's model uses does not carry over to the copy.
                foreach (Transform piece in body.GetComponentsInChildren<Transform>(true))
                    piece.gameObject.layer = 0;
                player.animator = body.GetComponent<Animator>();
                player.renderers = body.GetComponentsInChildren<Renderer>();
                // Only a real body gets a rider and an animator. The placeholder capsule never
                // enters the animation block in Update.
                player.rider = root.AddComponent<MountRider>();
                player.rider.Init(body.transform);
            }
            else
            {
                // Asset missing: a standard-shader capsule keeps the character visible.
                GameObject placeholder = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                // Destroy is deferred to the end of the frame, so the collider exists until then.
                Object.Destroy(placeholder.GetComponent<Collider>());
                placeholder.transform.SetParent(root.transform, false);
                // The primitive capsule is 2 m tall and centred, so raising it 1 m puts its base
                // at the root.
                placeholder.transform.localPosition = Vector3.up;
                player.renderers = placeholder.GetComponentsInChildren<Renderer>();
            }

            GameObject labelObject = new GameObject("Name plate");
            labelObject.transform.SetParent(root.transform, false);
            labelObject.transform.localPosition = Vector3.up * 2.35f;
            player.plate = labelObject.AddComponent<TextMeshPro>();
            player.plate.alignment = TextAlignmentOptions.Center;
            player.plate.fontSize = 3.2f;
            player.plate.color = new Color(0.55f, 0.9f, 1f);
            player.plate.outlineWidth = 0.25f;
            player.plate.outlineColor = new Color(0f, 0f, 0f, 1f);
            player.plate.rectTransform.sizeDelta = new Vector2(8f, 1.2f);
            return player;
        }

        void Update()
        {
            if (state == null)
                return;

            Vector3 target = new Vector3((float)state.x, (float)state.y, (float)state.z);
            // A genuine jump across the frontier is a relocation: snap past this much ground.
            // Anything short of that is someone walking, and walking is what gets smoothed,
            // because a lost packet must read as a pause in their step, not a teleport.
            if ((target - transform.position).sqrMagnitude > 400f)
                transform.position = target;
            else
                transform.position = Vector3.SmoothDamp(transform.position, target, ref velocity, 0.1f);
            // Continuous: snapping here would make turning them to face a cast look like a stutter.
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.Euler(0f, (float)state.ry, 0f), 1f - Mathf.Exp(-14f * Time.deltaTime));

            if (animator)
            {
                float speed = (float)state.speed;
                animator.SetBool("Strafe", state.strafe);
                if (rider)
                {
                    // A dead player (hp 0) is given an empty mount, so they never stay mounted.
                    rider.Set(state.hp == 0 ? "" : state.mount);
                    rider.Drive(speed);
                }
                // While mounted the walk cycle is held at 0. Otherwise the network speed is scaled
                // by 0.62, so 10 becomes 6.2.
                animator.SetFloat("Speed", rider && rider.Mounted ? 0f : speed * 0.62f, 0.12f, Time.deltaTime);
                animator.SetFloat("MoveX", (float)state.moveX, 0.08f, Time.deltaTime);
                animator.SetFloat("MoveZ", (float)state.moveZ, 0.08f, Time.deltaTime);
                // Strafing: the rate is speed / 4.6, clamped to 1..2.8, so 9.2 gives 2. Otherwise
                // it rises from 1 at speed 2 to 2 at speed 12.4, so 7.2 gives 1.5.
                animator.SetFloat("AnimRate", state.strafe
                    ? Mathf.Clamp(speed / 4.6f, 1f, 2.8f)
                    : Mathf.Lerp(1f, 2f, Mathf.InverseLerp(2f, 12.4f, speed)), 0.12f, Time.deltaTime);
                animator.SetBool("Dead", state.hp == 0);
            }

            // A player who cast while invisible really goes invisible for those around them.
            bool invisible = state.invisible;
            // Renderers are switched only when visibility changes, not every frame.
            if (invisible != hidden)
            {
                hidden = invisible;
                foreach (Renderer r in renderers)
                    if (r) r.enabled = !invisible;
            }
            if (plate)
            {
                // An invisible player's plate is emptied so the name does not show where they are.
                plate.text = hidden ? "" : state.name + "  <size=75%><color=#E8C477>Nv " + state.level + "</color></size>";
                Camera cam = Camera.main;
                // Forward points from the camera to the plate, so the text turns toward the
                // viewer. With no main camera, the plate keeps its last rotation.
                if (cam) plate.transform.rotation = Quaternion.LookRotation(plate.transform.position - cam.transform.position);
            }
        }

        public void PlayCast(string spell, Vector3 point)
        {
            // The Cast trigger fires even when the distance check below skips the effect.
            if (animator)
                animator.SetTrigger("Cast");

            // Beyond the configured range no effect is played at all.
            var camera = Camera.main;
            // Without a main camera there is no distance check, so effects always play.
            if (camera && Vector3.Distance(camera.transform.position, transform.position) > PerformanceSettings.RemoteEffectDistance)
                return;

            // Where the projectile is born, for the spells which travel it forward.
            Vector3 bornAt = transform.position + Vector3.up * 1.3f + transform.forward * 0.6f;
            // An unknown spell name plays only the cast animation.
            switch (spell)
            {
                case "bolt":
                    VisualBolt.Fire(bornAt, point, false);
                    break;
                case "ice":
                    VisualBolt.Fire(bornAt, point, true);
                    break;

                case "nova":
                    ArenaVfxLibrary.NovaBurst(transform.position + Vector3.up * 0.3f);
                    break;
                case "storm":
                    ArenaVfxLibrary.StormCore(transform.position);
                    break;

                case "thunder":
                    ArenaVfxLibrary.ThunderStrike(point);
                    break;
                case "light":
                    ArenaVfxLibrary.LightBurst(transform.position);
                    break;

                case "invisible":
                    ArenaVfxLibrary.CloakPuff(transform.position + Vector3.up * 0.8f, 1.2f);
                    break;

                case "portal":
                    ArenaVfxLibrary.NovaBurst(point);
                    break;
            }
        }

        public void Despawn()
        {
            // The puff is spawned first, at the current position, so it outlives the destroyed
            // avatar.
            ArenaVfxLibrary.CloakPuff(transform.position + Vector3.up * 0.8f, 1f);
            Destroy(gameObject);
        }
    }
}
