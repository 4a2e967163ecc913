/*
 * Predicts local movement ahead of the server and reconciles it with acknowledgements. Nothing can
 * be predicted until Receive accepts a first ack. Predict numbers each input, advances State
 * through TravelMotor.Advance and queues it. Receive drops the inputs the server has covered,
 * restarts from the server's state and replays the rest. Each step's authority is looked up at the
 * last server time plus 20 per queued position, and both methods use the same timing.
 */
using System;
using System.Collections.Generic;
using MeldeMex.LorbeVia.RegionV7.RealmV1;

namespace MeldeMex.LorbeVia.RegionV7.NetworkV5
{
    public sealed class MovementPrediction
    {
        private readonly IMotionWorld world;
        private readonly List<RealmMoveInput> pending = new List<RealmMoveInput>();
        public RealmMovementState State { get; private set; }
        public int Epoch { get; private set; }
        public int Sequence { get; private set; }
        public int Acknowledged { get; private set; }
        public int ServerStep { get; private set; } = -1;
        public double SampleTime { get; private set; }
        public int Pending => pending.Count;
        public double LastCorrection { get; private set; }
        public bool Ready => State != null;
        public bool ResetOnLastAck { get; private set; }
        public MovementPrediction(IMotionWorld world) { this.world = world; }
        public void Clear()
        {
            State = null;
            pending.Clear();
            Sequence = Acknowledged = Epoch = 0;
            ServerStep = -1;
            SampleTime = 0;
        }
        public bool Receive(RealmMovementAck ack, Func<double, MotionAuthority> authority)
        {
            // Rejects malformed acks: a missing body, an epoch below 1, a negative seq or step, or
            // a non-finite time or state field.
            if (ack?.state?.body == null || ack.epoch < 1 || ack.seq < 0 || ack.step < 0 || !Finite(ack.now) || !Valid(ack.state)) return false;
            // Any newer epoch is accepted. Within the current epoch the step must move forward,
            // and seq must lie between the last ack and the highest number issued.
            if (Ready && (ack.epoch < Epoch || ack.epoch == Epoch && (ack.step <= ServerStep || ack.seq < Acknowledged || ack.seq > Sequence))) return false;
            var before = State; ResetOnLastAck = !Ready || ack.epoch != Epoch;
            // On the first ack or a new epoch, queued inputs are discarded and numbering continues
            // from ack.seq, so the next Predict uses ack.seq + 1.
            if (ResetOnLastAck) { pending.Clear(); Epoch = ack.epoch; Sequence = ack.seq; }
            else pending.RemoveAll(i => i.seq <= ack.seq);
            Acknowledged = ack.seq; ServerStep = ack.step; SampleTime = ack.now; State = ack.state.Copy();
            // Replays the remaining inputs in order. With two queued inputs, their times are now +
            // 20 and now + 40, matching the times Predict used.
            for (var i = 0; i < pending.Count; i++)
                State = TravelMotor.Advance(world, State, pending[i], authority(ack.now + (i + 1) * 20));
            // How far the reconciled position moved from the prior prediction. It is 0 on the
            // first ack.
            LastCorrection = before == null ? 0 : (TravelMotor.Position(before.body) - TravelMotor.Position(State.body)).Length;
            return true;
        }
        public RealmMoveInput Predict(RealmMoveInput sample, Func<double, MotionAuthority> authority)
        {
            // Returns null before the first ack or once 32 inputs are waiting.
            if (!Ready || pending.Count >= 32) return null;
            // Works on a copy so the caller's sample is not stamped.
            var input = sample.Copy(); input.epoch = Epoch; input.seq = Sequence + 1;
            State = TravelMotor.Advance(world, State, input, authority(SampleTime + (pending.Count + 1) * 20));
            Sequence = input.seq; pending.Add(input);
            // Returns another copy so the caller cannot change the queued input.
            return input.Copy();
        }
        public RealmMoveInput[] Unacknowledged()
        {
            var unacknowledged = new RealmMoveInput[pending.Count];
            for (var i = 0; i < unacknowledged.Length; i++) unacknowledged[i] = pending[i].Copy();
            return unacknowledged;
        }
        private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        /// <summary>
        /// previousSurface is only checked when hasSurface is set.
        /// </summary>
        private static bool Valid(RealmMovementState s) => Finite(s.body.x) && Finite(s.body.y) && Finite(s.body.z) && Finite(s.body.yaw)
            && Finite(s.body.vx) && Finite(s.body.vy) && Finite(s.body.vz) && Finite(s.swimPitch)
            && (!s.hasSurface || Finite(s.previousSurface));
    }
}
