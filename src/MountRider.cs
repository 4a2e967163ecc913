/*
 * Gives the avatar a cosmetic mount: Set finds a loaded mob of the requested kind, clones its
 * animated model under this object, strips its scripts and colliders, scales it to a fixed height
 * and lifts the rider onto it, while Drive keeps the clone's animator in step with movement. Init
 * runs first so the rider's resting position can be restored on each change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Mounts the exploration avatar on a clone of a monster's armature, scaled
    /// to mount size, with the rider raised onto its back.
    /// The mount clone is pure presentation.
    /// </summary>
    public sealed class MountRider : MonoBehaviour
    {
        public static readonly Dictionary<string, string> Names = new()
        {
            { "nightmare", "Dragão do Pesadelo" },
            { "soul", "Devorador de Almas" },
            { "terror", "Portador do Terror" },
            { "usurper", "Usurpador Negro" },
        };

        string kind = "";
        Transform rider;
        Vector3 riderBase;
        GameObject mount;
        Animator mountAnimator;
        const float MountHeight = 2.1f;

        /// <summary>
        /// Unknown kinds come back unchanged, and null stays null.
        /// </summary>
        public static string NameOf(string kind) => kind != null && Names.TryGetValue(kind, out var n) ? n : kind;

        public bool Mounted => mount != null;

        public void Init(Transform riderModel)
        {
            rider = riderModel;
            if (rider) riderBase = rider.localPosition;
        }

        public void Set(string newKind)
        {
            newKind ??= "";
            // Null counts as no mount, and asking for the current kind again does nothing.
            if (newKind == kind) return;
            kind = newKind;
            if (mount) Destroy(mount);
            mount = null;
            mountAnimator = null;
            if (rider) rider.localPosition = riderBase;
            if (kind == "")
            {
                ArenaVfxLibrary.CloakPuff(transform.position + Vector3.up * 0.8f);
                return;
            }
            ExplorationMob source = null;
            // Takes the first mob of that kind that has an animator, inactive ones included;
            // without one the avatar stays unmounted.
            foreach (var mob in FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include))
                if (mob.Kind == kind && mob.animator) { source = mob; break; }
            if (!source) return;
            var model = source.animator.gameObject;
            mount = Instantiate(model, transform);
            mount.name = $"Mount {kind}";
            mount.SetActive(true);
            foreach (var mono in mount.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(mono);
            foreach (var c in mount.GetComponentsInChildren<Collider>(true)) Destroy(c);
            int riderLayer = rider ? rider.gameObject.layer : 0;
            // The clone takes the rider's layer, or layer 0 when there is no rider.
            foreach (var t in mount.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = riderLayer;
            mount.transform.localPosition = Vector3.zero;
            mount.transform.localRotation = model.transform.localRotation;
            // Converts the clone's world height back to the source's scale, with 0.1 as a floor
            // against a flat model.
            float height = Mathf.Max(0.1f, HeightOf(mount) * model.transform.lossyScale.y / mount.transform.lossyScale.y);
            // For a source of scale 1 standing 4.2 units tall, the factor is 2.1 / 4.2, giving a
            // scale of 0.5.
            mount.transform.localScale = model.transform.lossyScale * (MountHeight / height);
            mountAnimator = mount.GetComponent<Animator>();
            if (mountAnimator) { mountAnimator.applyRootMotion = false; mountAnimator.Rebind(); mountAnimator.SetBool("Dead", false); }
            // The rider sits 0.62 of the mount height up, 1.302 units above its base.
            if (rider) rider.localPosition = riderBase + Vector3.up * MountHeight * 0.62f;
            ArenaVfxLibrary.CloakPuff(transform.position + Vector3.up * 0.8f, 1.4f);
        }

        static float HeightOf(GameObject model)
        {
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return 1f;
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            return bounds.size.y;
        }

        /// <summary>Drives the mount's animator from movement speed.</summary>
        public void Drive(float speed)
        {
            if (!mountAnimator) return;
            mountAnimator.SetFloat("Speed", Mathf.Min(speed, 3.5f), 0.12f, Time.deltaTime);
            // Playback speeds up only past 3.5: speed 7 plays at 2x, and from 9.1 upward it stays
            // at 2.6x.
            mountAnimator.speed = Mathf.Clamp(speed / 3.5f, 1f, 2.6f);
        }
    }
}
