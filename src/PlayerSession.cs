namespace MeldeMex
{
    /// <summary>Display name of the local player; defaults to "Herói".</summary>
    public static class PlayerSession
    {
        /// <summary>
        /// Mutable static, so any code can replace the name at runtime.
        /// </summary>
        public static string Name = "Herói";
    }
}
