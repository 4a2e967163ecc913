/*
 * Serializable movement data: the body, the movement state, the input and an acknowledgement
 * wrapper. RealmMovementState.Copy also copies its body.
 */
using System;

namespace MeldeMex.LorbeVia.RegionV7.RealmV1 {
[Serializable]
public sealed class RealmMotorBody {
 public double x,y,z,yaw,vx,vy,vz;
 public bool grounded,airborne;
 public string motion="Fall";
 public RealmMotorBody Copy(){return (RealmMotorBody)MemberwiseClone();}
}
[Serializable]
public sealed class RealmMovementState {
 public RealmMotorBody body=new RealmMotorBody();
 public string mode="foot",motion="Fall";
 /// <summary>
 /// Starts true so that a first water leap needs no prior key release.
 /// </summary>
 public bool surfaceArmed=true;
 public bool freeSwim,waterLeap,hasSurface,suppressJump;
 public double previousSurface,swimPitch;
 public RealmMovementState Copy(){var s=(RealmMovementState)MemberwiseClone();s.body=body.Copy();return s;}
}
[Serializable]
public sealed class RealmMovementAck {
 public int epoch,seq,step;
 public double now;
 public RealmMovementState state;
}
[Serializable]
public sealed class RealmMoveInput {
 public int epoch,seq;
 public double forward,strafe,yaw,vertical,pitch;
 public bool jump,walk;
 /// <summary>
 /// A shallow copy, so AdvanceInner can clear jump without changing the caller's input.
 /// </summary>
 public RealmMoveInput Copy(){return (RealmMoveInput)MemberwiseClone();}
}
}
