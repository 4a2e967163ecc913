namespace MeldeMex
{
    /// <summary>
    /// Camera and control styles, stored as an int in the preferences (0 when nothing is saved).
    /// The options window offers the first three as its style buttons, cast from 0 to 2; MapleStory
    /// and Tibia are older styles the controller and camera still honour.
    /// </summary>
    public enum ControlMode
    {
        Priston,
        WoW,
        Zelda,
        MapleStory,
        Tibia,
    }
}
