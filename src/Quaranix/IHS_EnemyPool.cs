namespace Quaranix
{
    /// <summary>
    /// The owner of pooled enemies. An enemy hands itself back on death, reports every disable and
    /// asks to be forgotten when destroyed, so the pool never hands out a dead object.
    /// </summary>
    public interface IHS_EnemyPool
    {
        void ReturnToPool(HS_Enemy enemy);
        void NotifyDisabled(HS_Enemy enemy);
        void Forget(HS_Enemy enemy);
    }
}
