/*
 * Fixed-step character movement simulation, advancing one movement state by one input at a time
 * against collision queries supplied through IMotionWorld. Advance is the public entry point; it
 * runs AdvanceInner and then clamps the body into world bounds. AdvanceInner works in a set order:
 * it applies forced boat or scripted poses, then external pushes, then mounting, then water
 * detection, and finally hands off to the Mounted, Swim, Glide or FootStep routine for the chosen
 * mode. Every routine moves the capsule through Move and Horizontal, so collision results come
 * from a single substepped sweep. UnityMotionWorld answers those queries with Unity physics on
 * layer 29.
 */
using System;
using UnityEngine;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7.NetworkV5 {
public static class TravelMotor {
 /// <summary>
 /// Step is the tick length in seconds; several routines repeat it as the literal .02. Skin pads
 /// every capsule so that resting contact does not count as overlap.
 /// </summary>
 public const double Step=.02, Gravity=19.3, Skin=.04;
 const double Deg=Math.PI/180.0;
 /// <summary>
 /// center is the height of the capsule middle above the body's y, which is the feet.
 /// </summary>
 struct CapsuleSpec{public double radius,height,center;public CapsuleSpec(double r,double h,double c){radius=r;height=h;center=c;}}
 static readonly CapsuleSpec Foot=new CapsuleSpec(.28,1.84,.93),Mount=new CapsuleSpec(.45,2.4,1.22);
 public static MotionVector Position(RealmMotorBody b){return new MotionVector(b.x,b.y,b.z);}
 static void Position(RealmMotorBody b,MotionVector p){b.x=p.x;b.y=p.y;b.z=p.z;}
 static double Clamp(double n,double lo,double hi){return Math.Min(hi,Math.Max(lo,n));}
 static double Hypot(double x,double y){return Math.Sqrt(x*x+y*y);}
 /// <summary>
 /// Moves a toward b by at most n without overshooting; for example, Toward(-1,-2.6,.36) gives
 /// -1.36.
 /// </summary>
 static double Toward(double a,double b,double n){return a<b?Math.Min(b,a+n):Math.Max(b,a-n);}
 public static RealmMovementState Origin(double x,double y,double z,double yaw=0){return new RealmMovementState{body=new RealmMotorBody{x=x,y=y,z=z,yaw=yaw}};}
 /// <summary>
 /// For Foot, r=.32, h=1.96 and b=p.y-.07, so the segment runs from p.y+.29 to p.y+1.57 and the
 /// tested capsule spans about p.y-.03 to p.y+1.89.
 /// </summary>
 static bool Occupied(IMotionWorld w,MotionVector p,CapsuleSpec c){var r=c.radius+Skin;var h=c.height+.08+Skin;var b=p.y+c.center-c.height/2-Skin-Skin;return w.Capsule(new MotionVector(p.x,b+r+Skin,p.z),new MotionVector(p.x,b+h-r,p.z),r);}
 /// <summary>
 /// Splits delta into n substeps no longer than .035 each, so a delta of length .1 gives n=3. On
 /// the first blocked substep it bisects nine times between the last free fraction and the blocked
 /// one, then returns the free end and blocked=true. If the first substep is already blocked, the
 /// result can stay at p.
 /// </summary>
 static (MotionVector p,bool blocked) Move(IMotionWorld w,MotionVector p,MotionVector delta,CapsuleSpec c){int n=Math.Max(1,(int)Math.Ceiling(delta.Length/.035));double last=0;for(int i=1;i<=n;i++){var next=p+delta*((double)i/n);if(Occupied(w,next,c)){double a=last,b=(double)i/n;for(int k=0;k<9;k++){var m=(a+b)/2;if(Occupied(w,p+delta*m,c))b=m;else a=m;}return (p+delta*a,true);}last=(double)i/n;}return (p+delta,false);}
 /// <summary>
 /// Probes the center and eight points on a ring of radius+Skin, with the diagonals scaled by .707.
 /// Hits outside the band from p.y-.45 to p.y+.22 are ignored. A center hit wins at once; otherwise
 /// the hit with the flattest normal (largest normal.y) wins.
 /// </summary>
 static MotionSurface? Support(IMotionWorld w,MotionVector p,CapsuleSpec c){var spread=c.radius+Skin;MotionSurface? best=null;foreach(var off in new[]{new MotionVector(0,0,0),new MotionVector(-spread,0,0),new MotionVector(spread,0,0),new MotionVector(0,0,-spread),new MotionVector(0,0,spread),new MotionVector(-spread*.707,0,-spread*.707),new MotionVector(spread*.707,0,-spread*.707),new MotionVector(-spread*.707,0,spread*.707),new MotionVector(spread*.707,0,spread*.707)}){var s=w.Floor(p.x+off.x,p.z+off.z,p.y+.3,p.y-.5);if(s==null||s.Value.point.y<p.y-.45||s.Value.point.y>p.y+.22)continue;if(off.x==0&&off.z==0)return s;if(best==null||s.Value.normal.y>best.Value.normal.y)best=s;}return best;}
 /// <summary>
 /// A step-up is only tried when grounded: lift .32, move, then drop up to .36. It is accepted only
 /// if the drop lands on support no steeper than 48° (normal.y at least about .669) and the net
 /// rise is at most .321. Otherwise the leftover displacement slides along x and then along z from
 /// the blocked point.
 /// </summary>
 static MotionVector Horizontal(IMotionWorld w,MotionVector p,MotionVector d,bool grounded,CapsuleSpec c){var flat=Move(w,p,d,c);if(!flat.blocked)return flat.p;if(grounded){var up=Move(w,p,new MotionVector(0,.32,0),c);if(!up.blocked){var raised=Move(w,up.p,d,c);if(!raised.blocked){var down=Move(w,raised.p,new MotionVector(0,-.36,0),c);var s=down.blocked?Support(w,down.p,c):null;if(s!=null&&s.Value.normal.y>=Math.Cos(48*Deg)&&down.p.y-p.y<=.321)return down.p;}}}
 var wanted=p+d-flat.p;var slide=Move(w,flat.p,new MotionVector(wanted.x,0,0),c).p;var slid=Move(w,slide,new MotionVector(0,0,wanted.z),c).p;return slid;}
 /// <summary>
 /// go means standing on ground and not rising. vy=-2 holds the body down onto slopes. Input is
 /// scaled down only when its length exceeds 1. Speed is 4.2 when running, 1.6 when walking, times
 /// .55 when moving backward. Airborne bodies keep their horizontal velocity. After walking off an
 /// edge, one gravity tick takes vy from -2 to -2.386, which is below -2.1, so the body turns
 /// airborne.
 /// </summary>
 static RealmMotorBody FootStep(IMotionWorld w,RealmMotorBody old,RealmMoveInput input,double scale){var b=old.Copy();if(input!=null)b.yaw=input.yaw;bool go=b.vy<=0&&b.grounded;double f=input?.forward??0,s=input?.strafe??0,magnitude=Math.Max(1,Hypot(f,s)),yaw=b.yaw*Deg,speed=(input!=null&&input.walk?1.6:4.2)*(f<0?.55:1)*scale;if(go){b.vy=-2;b.airborne=false;}if(!b.airborne){b.vx=(Math.Sin(yaw)*f+Math.Cos(yaw)*s)/magnitude*speed;b.vz=(Math.Cos(yaw)*f-Math.Sin(yaw)*s)/magnitude*speed;}if((input?.jump??false)&&go){b.vy=7.95;b.airborne=true;}else if(!go&&!b.airborne&&b.vy<-2.1)b.airborne=true;b.grounded=go&&!(input?.jump??false);
 Position(b,Horizontal(w,Position(b),new MotionVector(b.vx*Step,0,b.vz*Step),b.grounded,Foot));
 // The vertical move uses the average of the old and new vy. Hitting something while rising zeroes
 // vy. Hitting something while falling counts as grounded if a floor ray hits, or if the body
 // dropped less than .028 this tick.
 var old_vy=b.vy;b.vy-=Gravity*.02;var vertical=Move(w,Position(b),new MotionVector(0,(old_vy+b.vy)*.5*Step,0),Foot);Position(b,vertical.p);b.grounded=false;if(vertical.blocked){if(old_vy>0)b.vy=0;else{var floor=w.Floor(b.x,b.z,b.y+.3,b.y-.5);b.grounded=floor!=null||b.y-old.y>=-0.027999999999999997;if(b.grounded){b.vy=-2;b.vx=b.vz=0;b.airborne=false;}}}
 // Grounded with input is Run unless walking or moving backward; grounded without input is Land on
 // the first grounded tick and Idle after that.
 b.motion=!b.grounded?(b.vy>0?"Jump":"Fall"):(Hypot(f,s)>.001?((input==null||!input.walk)&&!(f<0)?"Run":"Walk"):(old.grounded?"Idle":"Land"));return b;}
 /// <summary>
 /// With pitched set, positive pitch tilts forward input downward. The vector is normalized only
 /// when the input length exceeds 1.
 /// </summary>
 static MotionVector Direction(RealmMotorBody b,RealmMoveInput i,bool pitched=false){var f=i?.forward??0;var s=i?.strafe??0;double m=Math.Max(1,Hypot(f,s)),yaw=b.yaw*Deg,pitch=pitched?(i?.pitch??0)*Deg:0;return new MotionVector((Math.Sin(yaw)*Math.Cos(pitch)*f+Math.Cos(yaw)*s)/m,-Math.Sin(pitch)*f/m,(Math.Cos(yaw)*Math.Cos(pitch)*f-Math.Sin(yaw)*s)/m);}
 static void ResetAir(RealmMovementState s){var b=s.body;b.vx=b.vy=b.vz=0;b.grounded=b.airborne=false;s.waterLeap=s.freeSwim=s.hasSurface=false;s.previousSurface=s.swimPitch=0;}
 /// <summary>
 /// Pushing down past -.08 starts free swimming. Free swimming ends within 1.02 of the surface
 /// unless the input still points down. At the surface the vertical input is dropped, and the step
 /// speed is 2.2*speedScale*.02.
 /// </summary>
 static void Swim(IMotionWorld w,RealmMovementState s,RealmMoveInput i,MotionAuthority a){var b=s.body;var input=Direction(b,i,true);var surface=a.surfaceAt(Position(b));if(Math.Abs(i?.vertical??0)>.001)input.y=i.vertical;input=input*(1/Math.Max(1,input.Length));if(input.y<-.08)s.freeSwim=true;if(s.freeSwim&&b.y>=surface-1.02&&input.y>=0)s.freeSwim=false;if(!s.freeSwim)input.y=0;if(!a.alive)input=new MotionVector();var delta=input*(2.2*a.speedScale*.02);
 // At the surface the body tracks the change in surface height since the last tick and eases
 // toward target-1 by 1-e^-.2, about .18 per tick. For example, at y=8 with target 10 and no
 // previous surface, delta.y is .18.
 var target=a.surfaceAt(new MotionVector(b.x+delta.x,b.y,b.z+delta.z));if(!s.freeSwim)delta.y=(s.hasSurface?target-s.previousSurface:0)+(target-1-(b.y+(s.hasSurface?target-s.previousSurface:0)))*(1-Math.Exp(-.2));
 // The body is never allowed above one unit below the surface, and reaching that cap ends free
 // swimming.
 Position(b,Horizontal(w,Position(b),new MotionVector(delta.x,0,delta.z),false,Foot));Position(b,Move(w,Position(b),new MotionVector(0,delta.y,0),Foot).p);if(b.y>target-1){Position(b,Move(w,Position(b),new MotionVector(0,target-1-b.y,0),Foot).p);s.freeSwim=false;}s.previousSurface=target;s.hasSurface=true;
 // swimPitch eases toward the target pitch, clamped to ±60°, by about .11 per tick; the target
 // pitch is nonzero only while free swimming with forward input.
 b.vx=b.vy=b.vz=0;b.airborne=b.grounded=false;s.motion=a.alive?(input.Length>.1?"Swim":"SwimIdle"):"Death";double target_pitch=s.freeSwim&&Math.Abs(i?.forward??0)>.05?-Math.Atan2(input.y,Math.Max(.1,Hypot(input.x,input.z)))/Deg:0;s.swimPitch+=(Clamp(target_pitch,-60,60)-s.swimPitch)*(1-Math.Exp(-.12));}
 /// <summary>
 /// Sweeps a yawed box with half-extents 2.1×.16×.85, set .35 ahead of and 2.12 above the feet,
 /// along d extended by .16. Samples include both ends and lie at most .035 apart.
 /// </summary>
 static bool WingSweep(IMotionWorld w,RealmMotorBody b,MotionVector d){double yaw=b.yaw*Deg;MotionVector center=new MotionVector(b.x+Math.Sin(yaw)*.35,b.y+2.12,b.z+Math.Cos(yaw)*.35),direction=d*(1+.16/Math.Max(1e-9,d.Length));int n=Math.Max(1,(int)Math.Ceiling(direction.Length/.035));for(int i=0;i<=n;i++)if(w.Box(center+direction*((double)i/n),new MotionVector(2.1,.16,.85),b.yaw))return true;return false;}
 /// <summary>
 /// Target horizontal speed is 10, or 6.2 when pulling back and 11.6 when pushing forward. Strafe
 /// bends the heading by .45, and velocity moves toward the target by at most .28 per tick. Upward
 /// vy decays to 0, while downward vy approaches -2.6 by .36 per tick.
 /// </summary>
 static void Glide(IMotionWorld w,RealmMovementState s,RealmMoveInput i){var b=s.body;double yaw=b.yaw*Deg,f=i?.forward??0,side=i?.strafe??0,target=10*(f<-.1?.62:f>.1?1.16:1),x=Math.Sin(yaw)+Math.Cos(yaw)*side*.45,z=Math.Cos(yaw)-Math.Sin(yaw)*side*.45,m=Hypot(x,z);double dx=x/m*target-b.vx,dz=z/m*target-b.vz,k=Math.Min(1,.28/Math.Max(1e-9,Hypot(dx,dz)));b.vx+=dx*k;b.vz+=dz*k;b.vy=b.vy>0?Math.Max(0,b.vy-Gravity*.02):Toward(b.vy,-2.6,.36);
 // A wing hit ends gliding only after this tick's move. A blocked descent lands; any other block
 // falls.
 var raw=new MotionVector(b.vx*.02,b.vy*.02,b.vz*.02);if(WingSweep(w,b,raw))s.mode="foot";var flat=Move(w,Position(b),new MotionVector(raw.x,0,raw.z),Foot);Position(b,flat.p);var vertical=Move(w,Position(b),new MotionVector(0,raw.y,0),Foot);Position(b,vertical.p);if(flat.blocked||vertical.blocked){s.mode="foot";if(vertical.blocked&&raw.y<=0){b.grounded=true;b.airborne=false;b.vy=-2;b.vx=b.vz=0;s.motion="Land";return;}if(vertical.blocked)b.vy=Math.Min(0,b.vy);s.motion="Fall";return;}else{s.motion="Fall";b.airborne=true;b.grounded=false;}}
 /// <summary>
 /// Jumping while mounted skips the whole tick and sets suppressJump, so the jump is not replayed
 /// on foot.
 /// </summary>
 static void Mounted(IMotionWorld w,RealmMovementState s,RealmMoveInput i,MotionAuthority a){var b=s.body;if(i!=null&&i.jump){s.suppressJump=true;return;}if(b.grounded&&b.vy<0)b.vy=-2;
 var input=Direction(b,i);var speed=(i!=null&&i.walk?1.6:4.2)*1.6*(a.mountDazed?.5:1)*a.speedScale*((i?.forward??0)<0?.55:1);b.vy-=Gravity*.02;b.vx=input.x*speed;b.vz=input.z*speed;Position(b,Horizontal(w,Position(b),new MotionVector(b.vx*.02,0,b.vz*.02),b.grounded,Mount));var v=Move(w,Position(b),new MotionVector(0,b.vy*.02,0),Mount);Position(b,v.p);b.grounded=v.blocked&&b.vy<=0;b.airborne=!b.grounded;if(v.blocked)b.vy=b.vy>0?0:-2;s.motion=b.grounded?(Hypot(input.x,input.z)<.1?"Idle":(i!=null&&i.walk?"Walk":"Run")):"Fall";}
 /// <summary>
 /// Any axis pushed outside ±2200 horizontally, or outside -250 to 2000 vertically, is clamped and
 /// has its velocity zeroed.
 /// </summary>
 public static RealmMovementState Advance(IMotionWorld w,RealmMovementState old,RealmMoveInput raw,MotionAuthority a){var s=AdvanceInner(w,old,raw,a);var b=s.body;double x=Clamp(b.x,-2200,2200),z=Clamp(b.z,-2200,2200),y=Clamp(b.y,-250,2000);if(x!=b.x){b.x=x;b.vx=0;}if(z!=b.z){b.z=z;b.vz=0;}if(y!=b.y){b.y=y;b.vy=0;}return s;}
 /// <summary>
 /// speedScale must be finite and within 0 to 4. While suppressJump is set, a copy of the input has
 /// jump cleared and vertical capped at 0; the flag clears once both are released. scriptedPose
 /// takes priority over boatPose. External deltas are applied before any mode logic runs.
 /// </summary>
 static RealmMovementState AdvanceInner(IMotionWorld w,RealmMovementState old,RealmMoveInput raw,MotionAuthority a){if(a.speedScale<0||a.speedScale>4||double.IsNaN(a.speedScale)||double.IsInfinity(a.speedScale))throw new ArgumentException("Invalid movement scale");var s=old.Copy();var b=s.body;RealmMoveInput i=raw;if(s.suppressJump){if(i==null||!i.jump)if((i?.vertical??0)<=0)s.suppressJump=false;if(i!=null){i=i.Copy();i.jump=false;i.vertical=Math.Min(0,i.vertical);}}if(!a.alive)i=null;if(i!=null)b.yaw=i.yaw;var forced=a.scriptedPose??a.boatPose;if(forced!=null){ResetAir(s);b.x=forced.x;b.y=forced.y;b.z=forced.z;b.yaw=forced.yaw;s.mode=a.scriptedPose!=null?"scripted":"boat";s.motion=a.alive?(a.scriptedPose!=null?"Fall":"Rowing"):"Death";if(a.alive&&a.scriptedPose==null&&i!=null&&i.jump)s.suppressJump=true;return s;}if(old.mode=="boat"||old.mode=="scripted"||(old.mode=="mount"&&!a.mounted)){ResetAir(s);s.mode="foot";}if(a.externalDelta.Length>0){Position(b,Horizontal(w,Position(b),new MotionVector(a.externalDelta.x,0,a.externalDelta.z),b.grounded,a.mounted?Mount:Foot));Position(b,Move(w,Position(b),new MotionVector(0,a.externalDelta.y,0),a.mounted?Mount:Foot).p);}if(a.alive&&a.mounted){if(old.mode!="mount")ResetAir(s);s.mode="mount";Mounted(w,s,i,a);return s;}if(!a.alive){if(s.mode=="glide"||s.mode=="mount")s.mode="foot";b.vx=b.vz=0;}
 // Floating requires a known floor more than 1.35 below the water surface, the body below
 // water-.05, and no dry interior at chest height. The ray starts at least .2 above the water.
 double water=a.surfaceAt(Position(b)),ceiling=Math.Max(b.y+.9,water+.2);var shelf=w.Floor(b.x,b.z,ceiling,ceiling-1000);bool dry=a.dryInterior(new MotionVector(b.x,b.y+.6,b.z));bool floating=!dry&&shelf!=null&&shelf.Value.point.y<water-1.35&&b.y<water-.05;if(dry)s.waterLeap=false;
 // Leaps re-arm only after both vertical and jump are released, so holding the key cannot chain
 // leaps.
 if((i?.vertical??0)<=.01)if(!(i?.jump??false))s.surfaceArmed=true;
 if(s.waterLeap&&b.vy<=0&&(b.grounded||b.y<=water-1))s.waterLeap=false;
 // A surface leap reuses the foot jump speed of 7.95 and adds 2.2 horizontally in the input
 // direction.
 if(floating&&!s.waterLeap&&a.alive&&s.surfaceArmed&&b.y>=water-1.08&&((i?.vertical??0)>.01||(i?.jump??false))){var dir=Direction(b,i);s.waterLeap=true;s.surfaceArmed=false;b.vy=7.95;b.airborne=true;b.grounded=false;b.vx=dir.x*2.2;b.vz=dir.z*2.2;}
 // A body entering the water more than 1.65 below the surface starts in free swimming.
 if(floating&&!s.waterLeap){if(old.mode!="swim"){s.freeSwim=b.y<water-1.65;s.hasSurface=false;}s.mode="swim";Swim(w,s,i,a);return s;}s.hasSurface=false;s.previousSurface=0;s.freeSwim=false;s.swimPitch=0;if(s.mode=="swim")s.mode="foot";
 // Gliding carries over only while airborne, alive and allowed to glide.
 if(b.grounded||!a.alive||!a.canGlide)s.mode="foot";
 // Jumping in the air toggles gliding. Entering a glide needs clear headroom and, during a leap, a
 // height of at least water+.2. It limits the fall to -6 and raises horizontal speed to at least 4
 // along yaw.
 if(a.alive&&i!=null&&i.jump&&!b.grounded&&((!s.waterLeap||b.y>=water+.2))){if(s.mode=="glide")s.mode="foot";else if(a.canGlide&&!w.Capsule(new MotionVector(b.x,b.y+1.1,b.z),new MotionVector(b.x,b.y+2.25,b.z),.35)){s.mode="glide";b.airborne=true;s.waterLeap=false;b.vy=Math.Max(b.vy,-6);if(Hypot(b.vx,b.vz)<4){b.vx=Math.Sin(b.yaw*Deg)*4;b.vz=Math.Cos(b.yaw*Deg)*4;}}}
 if(s.mode=="glide"){Glide(w,s,i);return s;}
 s.body=FootStep(w,b,i,a.speedScale);s.mode="foot";s.motion=a.alive?s.body.motion:"Death";return s;}
}

/// <summary>
/// All queries use layer 29 only and ignore triggers.
/// </summary>
public sealed class UnityMotionWorld:IMotionWorld {
 /// <summary>
 /// The result buffers are reused by every query and doubled whenever a query fills them
 /// completely.
 /// </summary>
 readonly Transform owner;Collider[] overlaps=new Collider[32];RaycastHit[] rays=new RaycastHit[32];
 public UnityMotionWorld(Transform owner){this.owner=owner;}
 public static Vector3 V(MotionVector p){return new Vector3((float)p.x,(float)p.y,(float)p.z);}
 static MotionVector V(Vector3 p){return new MotionVector(p.x,p.y,p.z);}
 /// <summary>
 /// Rejects disabled colliders, triggers, character controllers, anything under owner, and anything
 /// under the listed component types.
 /// </summary>
 bool MapCollider(Collider c){return c!=null&&c.enabled&&!c.isTrigger&&!(c is CharacterController)&&(owner==null||!c.transform.IsChildOf(owner))&&c.GetComponentInParent<RealmEntity>()==null&&c.GetComponentInParent<NewVikingSubject>()==null&&c.GetComponentInParent<TravelBoat>()==null&&c.GetComponentInParent<SharedCampView>()==null;}
 /// <summary>
 /// A full buffer may mean results were truncated, so the query is repeated with a larger buffer
 /// until it is no longer full.
 /// </summary>
 public bool Capsule(MotionVector a,MotionVector b,double radius){int n;while((n=Physics.OverlapCapsuleNonAlloc(V(a),V(b),(float)radius,overlaps,1<<29,QueryTriggerInteraction.Ignore))==overlaps.Length)Array.Resize(ref overlaps,overlaps.Length*2);for(int i=0;i<n;i++)if(MapCollider(overlaps[i]))return true;return false;}
 public bool Box(MotionVector p,MotionVector half,double yaw){int n;while((n=Physics.OverlapBoxNonAlloc(V(p),V(half),overlaps,Quaternion.Euler(0,(float)yaw,0),1<<29,QueryTriggerInteraction.Ignore))==overlaps.Length)Array.Resize(ref overlaps,overlaps.Length*2);for(int i=0;i<n;i++)if(MapCollider(overlaps[i]))return true;return false;}
 /// <summary>
 /// Raycast hits are not in order, so the nearest accepted hit is chosen by distance.
 /// </summary>
 public MotionSurface? Floor(double x,double z,double top,double bottom){if(top<=bottom)return null;int n;while((n=Physics.RaycastNonAlloc(new Vector3((float)x,(float)top,(float)z),Vector3.down,rays,(float)(top-bottom),1<<29,QueryTriggerInteraction.Ignore))==rays.Length)Array.Resize(ref rays,rays.Length*2);float best=float.PositiveInfinity;MotionSurface? result=null;for(int i=0;i<n;i++){if(rays[i].distance<best&&MapCollider(rays[i].collider)){best=rays[i].distance;result=new MotionSurface{point=V(rays[i].point),normal=V(rays[i].normal)};}}return result;}
}
}
