namespace MeldeMex.LorbeVia.RegionV7.NetworkV5
{
    /// <summary>
    /// The collision queries TravelMotor needs, kept free of the engine so prediction and the
    /// server's motor can run the same steps; UnityMotionWorld answers them from physics.
    /// </summary>
    public interface IMotionWorld
    {
        bool Capsule(MotionVector a, MotionVector b, double radius);
        bool Box(MotionVector center, MotionVector half, double yaw);
        MotionSurface? Floor(double x, double z, double top, double bottom);
    }
}
