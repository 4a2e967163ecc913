/*
 * Fire spawns a projectile that steers each frame toward its target's aim point, speeding up and
 * bobbing, until it comes within 0.5 units or its 9-second life ends. Either way Burst runs. On a
 * real arrival it damages and traps the target, then deals half damage to other living mobs within
 * 3.5 units. It plays effects and sound, and hands its particle children to a separate object
 * before destroying itself.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>An ice bolt that follows its target, then bursts, damaging and
    /// freezing the target and harming other foes nearby.</summary>
    public sealed class IceOrb : MonoBehaviour
    {
        private ExplorationMob target;
        private float damage;
        private float born;
        private float speed=4f;
        private float expires;
        /// <summary>
        /// Last known aim point; it is kept when the target dies or is destroyed, so the orb still
        /// flies to where the target was.
        /// </summary>
        private Vector3 lastAim;

        public static void Fire(Vector3 origin, ExplorationMob target, float damage)
        {
            var go=new GameObject("Ice orb"){transform=
                {position=origin}};
            ArenaVfxLibrary.AttachIce(go.transform);
            var orb=go.AddComponent<IceOrb>();
            orb.target=target;orb.damage=damage;orb.born=Time.time;
            orb.expires=Time.time+9f;orb.lastAim=target.AimPoint;
        }

        private void Update()
        {
            if(target&&target.IsAlive)lastAim=target.AimPoint;
            if(Time.time>expires){Burst(false);return;}
            // Speed climbs 3.2 units/s² from 4 up to the cap of 9, reaching it after about 1.56 s.
            speed=Mathf.Min(9f,speed+3.2f*Time.deltaTime);
            // The ±0.25 bob moves only the steering goal; the arrival check below measures against
            // lastAim without it.
            Vector3 aim=lastAim+Vector3.up*Mathf.Sin((Time.time-born)*5f)*0.25f;
            Vector3 next=Vector3.MoveTowards(transform.position,aim,speed*Time.deltaTime);
            Vector3 direction=next-transform.position;
            // Rotation is skipped on a near-zero step, since LookRotation needs a non-zero
            // direction.
            if(direction.sqrMagnitude>1e-6f)transform.rotation=Quaternion.LookRotation(direction);
            transform.position=next;
            if(Vector3.Distance(transform.position,lastAim)<0.5f)Burst(true);
        }

        private void Burst(bool hit)
        {
            Vector3 apex=transform.position;
            // On timeout, hit is false, so the target itself takes no damage while others nearby
            // are still splashed.
            if(hit&&target&&target.IsAlive){target.TakeDamage(damage);target.Trap(Time.time+1.5f);}
            // The original target is always left out of the splash.
            foreach(var other in Object.FindObjectsByType<ExplorationMob>(FindObjectsSortMode.None))
                if(other!=target&&other.IsAlive&&Vector3.Distance(other.transform.position,apex)<3.5f)
                    other.TakeDamage(damage*0.5f);
            ArenaVfxLibrary.IceBlast(apex);
            ExplorerCamera.Shake(0.22f);
            ArenaAudio.Play(ArenaSound.Impact, 1f);
            ArenaAudio.Play(ArenaSound.Nova, 0.45f);
            // The bolt vanishes on impact, while its particles finish drifting.
            foreach(var p in GetComponentsInChildren<ParticleSystem>())p.Stop(true,ParticleSystemStopBehavior.StopEmitting);
            var stray=new GameObject("Ice orb fade");stray.transform.position=apex;
            // Children are moved with their world position kept, so destroying this object does
            // not remove the particles still fading out.
            foreach(Transform child in transform)child.SetParent(stray.transform,true);
            stray.AddComponent<VfxLifetime>().lifetime=0.1f;
            Destroy(gameObject);
        }
    }
}
