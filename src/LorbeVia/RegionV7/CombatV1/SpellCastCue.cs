/*
 * Shows a looping cloud of soft particles at a caster's hand for as long as the owner's current
 * cast is this ability. Build creates the texture, material and particle system. LateUpdate then
 * moves the cue each frame and sets colour and size from cast progress. Finish stops emission once
 * and destroys the object half a second later, and OnDestroy frees the generated texture and
 * material.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1 {
using UnityEngine;
// Visible casting language for spells: bounded particle effect anchored to the
// character's aiming hand. It is released by any interruption or completed cast.
public sealed class SpellCastCue : MonoBehaviour {
    public StudyCombat owner; public StudyAbility ability; public Transform anchor;
    ParticleSystem motes; Material material; Texture2D texture; float ended=-1;
    public void Build(){
        texture=SpellSoftSurface.Texture(true); material = SpellSoftSurface.Material(texture);
        // A newly added system may already be playing, and Unity rejects duration changes while
        // playing, so it is stopped and cleared before it is configured.
        motes=gameObject.AddComponent<ParticleSystem>(); motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main=motes.main; main.loop=true; main.duration=1; main.startLifetime=new ParticleSystem.MinMaxCurve(.25f,.5f); main.startSpeed=.12f; main.startSize=new ParticleSystem.MinMaxCurve(.07f,.2f); main.simulationSpace=ParticleSystemSimulationSpace.World; main.maxParticles=40; main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
        var shape=motes.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=.12f;
        var em=motes.emission; em.rateOverTime=24;
        var cl=motes.colorOverLifetime; cl.enabled=true; var g=new Gradient(); g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.7f,.2f),new GradientAlphaKey(0,1)}); cl.color=g;
        motes.GetComponent<ParticleSystemRenderer>().sharedMaterial=material;
        motes.Play();
    }
    /// <summary>
    /// ended stays -1 until the first call, so later calls return early; the half-second delay
    /// matches the longest particle lifetime, so motes fade out.
    /// </summary>
    public void Finish(){ if(ended>=0)return; ended=Time.time; if(motes)motes.Stop(true, ParticleSystemStopBehavior.StopEmitting); Destroy(gameObject,.5f); }
    void LateUpdate(){ if(!owner||!owner.player||!owner.player.Alive){Finish();return;}
        transform.position = anchor ? anchor.position : owner.player.Aim + owner.player.transform.forward*.4f;
        if(ended>=0) return;
        if(owner.casting!=ability){Finish();return;}
        // Cast progress is 0..1, e.g. cast 2s with 1s elapsed gives .5 and a non-weapon size of
        // Lerp(.12,.25,.5)=.185; the .01 floor avoids dividing by a zero cast time.
        float p=Mathf.Clamp01((Time.time-owner.castStart)/Mathf.Max(.01f,ability.cast));
        bool weapon = ability.id=="sling-stone" || ability.id=="axe-throw" || ability.id=="hammer-toss" || ability.id=="giant-breaker";
        var c = weapon ? new Color(.75f,.7f,.56f,.25f) : ability.id=="hearth-rune" ? new Color(1,.58f,.22f,.55f) : ability.id=="seidr-spark" ? new Color(.65f,.45f,1,.7f) : new Color(.3f,.68f,1,.7f);
        var main=motes.main; main.startColor=c; main.startSizeMultiplier=weapon ? .07f : Mathf.Lerp(.12f, ability.id=="ragnarok-swing" ? .45f : .25f, p);
    }
    void OnDestroy(){ if(material)Destroy(material); if(texture)Destroy(texture); } }
}
