namespace MeldeMex
{
    /// <summary>
    /// The arena's sky, stored as an int in the preferences. The four fixed looks follow
    /// WeatherDirector.Set's night and rain flags (night counts 2, rain 1); Auto runs the timed
    /// Day → Storm → Night cycle.
    /// </summary>
    public enum WeatherMode
    {
        Day,
        Storm,
        Night,
        NightStorm,
        Auto,
    }
}
