using System;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.RealmV1
{
    /// <summary>
    /// How the realm's mob species look and move. Humanoid foes reuse the shared Viking body (the
    /// realm builds those itself); creatures get the rigs the region already has: wolf-kin the
    /// Nordic wolf, everything else the coastal crab. Their animator states are Idle, Walk/Run and
    /// Attack.
    /// </summary>
    public static class PopulationVisuals
    {
        static readonly string[] HumanoidKinds = { "draugr", "raider", "bandit", "outlaw", "warrior", "viking", "berserk", "thrall", "jarl", "guard", "human" };
        static readonly string[] WolfKinds = { "wolf", "warg", "hound" };
        // The crab's swing ends 1.5 s after it starts (StudyCrab), used when no clip is assigned.
        const float CrabSwing = 1.5f, DefaultSwing = .65f;

        public static bool Humanoid(string species) => Matches(species, HumanoidKinds);

        static bool Wolf(string species) => Matches(species, WolfKinds);

        static bool Matches(string species, string[] kinds)
        {
            if (string.IsNullOrEmpty(species)) return false;
            foreach (string kind in kinds)
                if (species.IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Builds the creature under root and hands its animator to the entity. Without the rig
        /// prefab (combat or vehicles not loaded) a plain body stands in, so the mob is still seen
        /// and clickable; it then has no animator and stays posed.
        /// </summary>
        public static void Create(RealmEntity entity, Transform root, string species)
        {
            bool wolf = Wolf(species);
            TravelVehicles vehicles = entity.realm && entity.realm.controls ? entity.realm.controls.vehicles : null;
            GameObject prefab = wolf ? (vehicles ? vehicles.nordicWolfPrefab : null) : (StudyCombat.Current ? StudyCombat.Current.crabPrefab : null);
            GameObject model;
            if (prefab)
            {
                model = UnityEngine.Object.Instantiate(prefab, root);
                model.transform.localPosition = Vector3.zero;
                // The wolf rig faces backwards, as the mount pose turns it too.
                model.transform.localRotation = wolf ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
            }
            else
            {
                model = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                model.transform.SetParent(root, false);
                model.transform.localPosition = Vector3.up * .5f;
                model.transform.localScale = new Vector3(1.1f, .5f, 1.1f);
            }
            model.name = "Realm creature · " + (string.IsNullOrEmpty(species) ? "crab" : species);
            entity.animator = model.GetComponentInChildren<Animator>();
            if (entity.animator) entity.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        /// <summary>
        /// The attack clip's length at the animator's playback speed.
        /// </summary>
        public static float AttackDuration(string species, Animator animator)
        {
            float length = Wolf(species) ? DefaultSwing : StudyCombat.Current && StudyCombat.Current.crabAttack ? StudyCombat.Current.crabAttack.length : CrabSwing;
            float speed = animator ? Mathf.Abs(animator.speed) : 1f;
            return speed > .01f ? length / speed : length;
        }

        public static string AttackState(string species) => "Attack";

        /// <summary>
        /// Same threshold as the humanoid bodies: above 0.15 it moves. Crabs only walk; wolves run.
        /// </summary>
        public static string MotionState(string species, float speed) =>
            speed <= .15f ? "Idle" : Wolf(species) ? "Run" : "Walk";
    }
}
