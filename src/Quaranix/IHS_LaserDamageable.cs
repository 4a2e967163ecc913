namespace Quaranix
{
    /// <summary>
    /// Anything a laser can hurt: the beam looks for it on the hit collider and its parents.
    /// </summary>
    public interface IHS_LaserDamageable
    {
        void TakeDamage(float damage);
    }
}
