/*
 * Buffers timestamped motion samples and reads them back a delay behind a given server time,
 * interpolating position, yaw and pitch between the two samples around that moment. Push validates
 * and appends samples, clearing the buffer when continuity breaks. TrySample advances a render
 * time that never moves backwards and discards samples already passed.
 */
using System;
using System.Collections.Generic;

namespace Valdevik.NetworkMotion {
public struct MotionSample { public double at; public float x,y,z,yaw,pitch; public string motion, mode; public MotionSample(double at,float x,float y,float z,float yaw,string motion="",float pitch=0,string mode=""){ this.at=at; this.x=x;this.y=y;this.z=z;this.yaw=yaw;this.pitch=pitch;this.motion=motion;this.mode=mode; } }
public sealed class MotionTimeline { readonly List<MotionSample> frames=new List<MotionSample>(32); double renderAt=double.NegativeInfinity;
 public double DelayMs { get; set; } = 200.0; public int Count { get { return frames.Count; } } public int Resets { get; private set; }
 static bool Finite(double n){return !double.IsNaN(n)&&!double.IsInfinity(n);} 
 /// <summary>
 /// Rejects non-finite values and timestamps not strictly after the last one. A mode change, a gap
 /// over 1000, or a move whose squared distance exceeds 144 (over 12 units) clears the buffer and
 /// counts a reset, then the sample is kept. Only the newest 32 samples are held.
 /// </summary>
 public bool Push(MotionSample next){ if(!Finite(next.at)||!Finite(next.x)||!Finite(next.y)||!Finite(next.z)||!Finite(next.yaw)||!Finite(next.pitch))return false; if(frames.Count>0){var last=frames[frames.Count-1]; if(next.at<=last.at)return false; double dx=next.x-last.x,dy=next.y-last.y,dz=next.z-last.z; if(next.mode!=last.mode||(next.at-last.at)>1000||(dx*dx+dy*dy+dz*dz)>144){frames.Clear();renderAt=double.NegativeInfinity;Resets++;}} frames.Add(next); if(frames.Count>32)frames.RemoveAt(0); return true; }
 /// <summary>
 /// The delay is clamped to 0–500, and Math.Max keeps renderAt from going back even if serverNow
 /// does.
 /// </summary>
 public bool TrySample(double serverNow,out MotionSample value){ value=new MotionSample(); if(frames.Count==0||!Finite(serverNow))return false; renderAt=Math.Max(renderAt,serverNow-Math.Max(0.0,Math.Min(500.0,DelayMs)));
  // Before the first sample or past the second, the end sample is returned as is. Yaw takes the
  // short way round: from 350 to 10 the raw difference of -340 becomes +20, so halfway gives 360.
  // Motion and mode come from the earlier sample.
  while(frames.Count>2&&frames[1].at<=renderAt)frames.RemoveAt(0); var a=frames[0];var b=frames[frames.Count>1?1:0]; if(renderAt<=a.at){value=a;return true;} if(renderAt>=b.at){value=b;return true;} float t=(float)((renderAt-a.at)/(b.at-a.at)); var dyaw=(b.yaw-a.yaw)%360f; if(dyaw>180)dyaw-=360f; if(dyaw<-180)dyaw+=360f; value=new MotionSample(renderAt,a.x+(b.x-a.x)*t,a.y+(b.y-a.y)*t,a.z+(b.z-a.z)*t,a.yaw+dyaw*t,a.motion,a.pitch+(b.pitch-a.pitch)*t,a.mode); return true; }
 public void Clear(){frames.Clear();renderAt=double.NegativeInfinity;} } }
