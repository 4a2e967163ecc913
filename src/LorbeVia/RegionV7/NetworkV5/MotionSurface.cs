namespace MeldeMex.LorbeVia.RegionV7.NetworkV5
{
    /// <summary>
    /// A floor hit: where the probe landed and the surface normal there (used to judge slope).
    /// </summary>
    public struct MotionSurface
    {
        public MotionVector point, normal;
    }
}
