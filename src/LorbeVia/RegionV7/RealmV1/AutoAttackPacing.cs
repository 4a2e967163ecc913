namespace MeldeMex.LorbeVia.RegionV7.RealmV1
{
    /// <summary>
    /// Keeps auto-attack from sending a second swing before the server has answered the first.
    /// A swing is pending from Submitted until its result; once accepted, the next one waits until
    /// the snapshot shows the cooldown that swing started (the snapshot lags the result), so the
    /// stale cooldown never lets a duplicate through. Lost results time out.
    /// </summary>
    public sealed class AutoAttackPacing
    {
        // Seconds of unscaled time after which an unanswered or unreflected swing is given up.
        const float Timeout = 2f;
        string pending;
        bool accepted;
        double submittedCooldown;
        float submittedAt;

        public void Reset()
        {
            pending = null;
            accepted = false;
        }

        /// <summary>
        /// cooldownUntil and serverNow are server milliseconds; unscaledTime is local seconds.
        /// </summary>
        public bool Ready(double cooldownUntil, double serverNow, float unscaledTime)
        {
            if (pending != null)
            {
                bool waiting = !accepted || cooldownUntil == submittedCooldown;
                if (waiting && unscaledTime - submittedAt < Timeout) return false;
                Reset();
            }
            return cooldownUntil <= serverNow;
        }

        public void Submitted(string commandId, double cooldownUntil, float time)
        {
            pending = commandId;
            accepted = false;
            submittedCooldown = cooldownUntil;
            submittedAt = time;
        }

        /// <summary>
        /// Every command result passes through here; only the pending swing's matters. A refused
        /// swing frees pacing at once so the next try is not held back.
        /// </summary>
        public void Result(string id, bool ok)
        {
            if (pending == null || id != pending) return;
            if (ok) accepted = true;
            else Reset();
        }
    }
}
