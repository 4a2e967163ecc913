/*
 * Animates a placeholder humanoid from its controller's state each frame: a shared sine cycle
 * swings arms and legs in opposite pairs, and the body breathes, bobs and lifts when hurt. When a
 * hero controller is found, its walk state is used and the enemy's is ignored.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>Procedural limb animation for placeholder humanoids.</summary>
    public class SimpleRigMotion : MonoBehaviour
    {
        public Transform body, leftArm, rightArm, leftLeg, rightLeg;
        public bool enemy;

        HeroController hero;
        EnemyController foe;
        Vector3 bodyScale;
        Vector3 bodyPosition;

        void Start()
        {
            hero = GetComponentInParent<HeroController>();
            foe = GetComponentInParent<EnemyController>();
            // Rest pose saved so breathing and bobbing add onto it instead of drifting.
            if (body) { bodyScale = body.localScale; bodyPosition = body.localPosition; }
        }

        void Update()
        {
            // Walk when moving, relax when idle.
            float walk = hero ? (hero.IsMoving ? (hero.IsRunning ? 1.35f : 0.72f) : 0)
                              : (foe && !foe.Dead && foe.IsMoving ? 0.7f : 0);
            // Idle cycles at 2.2 rad/s; a run at 1.35 cycles at 12.15 rad/s and swings limbs 43.2
            // degrees.
            float cycle = Time.time * (walk > 0 ? 9f * walk : 2.2f);
            float swing = Mathf.Sin(cycle) * walk * 32f;           // arm/leg swing, degrees
            if (leftArm) leftArm.localRotation = Quaternion.Euler(swing, 0, 0);
            bool attacking = hero && hero.IsAttacking || foe && foe.IsAttacking;
            bool hurt = hero && hero.IsHit || foe && foe.IsHit;
            // An attack raises the right arm a further 90 degrees.
            if (rightArm) rightArm.localRotation = Quaternion.Euler(-swing - (attacking ? 90 : 0), 0, 0);
            if (leftLeg) leftLeg.localRotation = Quaternion.Euler(-swing, 0, 0);   // opposite arm
            if (rightLeg) rightLeg.localRotation = Quaternion.Euler(swing, 0, 0);  // opposite arm
            // Subtle breathing scale, plus a bob while walking and a lift when hurt.
            if (body) body.localScale = bodyScale * (1f + Mathf.Sin(cycle * 2f) * 0.018f);
            // The walking bob uses the absolute sine so the body only rises; being hurt replaces
            // it with a fixed 0.07 lift.
            if (body) body.localPosition = bodyPosition + Vector3.up * (hurt ? 0.07f
                : (walk > 0 ? Mathf.Abs(Mathf.Sin(cycle)) * 0.055f : Mathf.Sin(cycle) * 0.018f));
        }
    }
}
