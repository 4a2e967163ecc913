namespace MeldeMex
{
    /// <summary>
    /// Camera and control styles, stored as an int in the preferences (0 when nothing is saved).
    /// The options window offers the first three as its style buttons, cast from 0 to 2. The
    /// controller names WoW's steering Tibia and the camera names its swing-behind MapleStory,
    /// so both are the same value as WoW (its help text promises both).
    /// </summary>
    public enum ControlMode
    {
        Priston,
        WoW,
        Zelda,
        MapleStory = WoW,
        Tibia = WoW,
    }
}
