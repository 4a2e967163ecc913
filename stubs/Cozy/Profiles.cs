// Stand-in for the COZY weather asset (DistantLands.Cozy.Data): its profiles and values, written from src's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DistantLands.Cozy.Data
{
    // A value that is either fixed or follows the day: gradients are keyed by the fraction of the day (0 = midnight).
    [Serializable]
    public partial class VariableProperty
    {
        public enum Mode { Exact, Gradient }
        public Mode mode = Mode.Exact;
        public float floatVal;
        public Color colorVal = Color.white;
        public Gradient gradientVal;

        public static VariableProperty Of(float v) => new VariableProperty { mode = Mode.Exact, floatVal = v };
        public static VariableProperty Of(Color c) => new VariableProperty { mode = Mode.Exact, colorVal = c };

        public float GetFloatValue(float dayFraction)
        {
            // A gradient used for a number reads its brightness, as a grey ramp would.
            if (mode == Mode.Gradient && gradientVal != null) return gradientVal.Evaluate(dayFraction).grayscale;
            return floatVal;
        }

        public Color GetColorValue(float dayFraction)
        {
            if (mode == Mode.Gradient && gradientVal != null) return gradientVal.Evaluate(dayFraction);
            return colorVal;
        }
    }

    // The clock's settings: how long a day lasts, where a day starts and whether time stands still.
    [CreateAssetMenu]
    public partial class PerennialProfile : ScriptableObject
    {
        public bool pauseTime;
        public bool resetTimeOnStart = true;
        [Tooltip("Real minutes of game time per day.")]
        public float dayLengthMinutes = 20;
        [Tooltip("Fraction of the day the clock starts at when resetTimeOnStart is set.")]
        public float startTime = 0.5f;
    }

    // Sky, fog, cloud and sun values over the day; the weather sphere reads them every frame.
    [CreateAssetMenu]
    public partial class AtmosphereProfile : ScriptableObject
    {
        public VariableProperty skyZenithColor = VariableProperty.Of(new Color(0.19f, 0.38f, 0.56f));
        public VariableProperty skyHorizonColor = VariableProperty.Of(new Color(0.53f, 0.65f, 0.69f));
        public VariableProperty fogColor1 = VariableProperty.Of(new Color(0.55f, 0.62f, 0.68f));
        public VariableProperty fogColor2 = VariableProperty.Of(new Color(0.55f, 0.62f, 0.68f));
        public VariableProperty fogColor3 = VariableProperty.Of(new Color(0.55f, 0.62f, 0.68f));
        public VariableProperty fogColor4 = VariableProperty.Of(new Color(0.55f, 0.62f, 0.68f));
        public VariableProperty fogColor5 = VariableProperty.Of(new Color(0.55f, 0.62f, 0.68f));
        public VariableProperty heightFogColor = VariableProperty.Of(new Color(0.55f, 0.62f, 0.68f));
        public VariableProperty fogStart1 = VariableProperty.Of(2);
        public VariableProperty fogStart2 = VariableProperty.Of(5);
        public VariableProperty fogStart3 = VariableProperty.Of(10);
        public VariableProperty fogStart4 = VariableProperty.Of(30);
        public VariableProperty fogDensityMultiplier = VariableProperty.Of(0.02f);
        public VariableProperty heightFogIntensity = VariableProperty.Of(0.1f);
        public VariableProperty heightFogDistance = VariableProperty.Of(300);
        public VariableProperty heightFogTransition = VariableProperty.Of(40);
        public VariableProperty fogBase = VariableProperty.Of(0);
        public VariableProperty fogVariationAmount = VariableProperty.Of(0);
        public VariableProperty fogVariationScale = VariableProperty.Of(6);
        public VariableProperty fogVariationDistance = VariableProperty.Of(80);
        public VariableProperty cloudColor = VariableProperty.Of(Color.white);
        public VariableProperty cloudHighlightColor = VariableProperty.Of(Color.white);
        public VariableProperty cloudThickness = VariableProperty.Of(2);
        public VariableProperty cloudMainScale = VariableProperty.Of(10);
        public VariableProperty cloudWindSpeed = VariableProperty.Of(1);
        public VariableProperty sunPitch = VariableProperty.Of(0);
        public VariableProperty sunDirection = VariableProperty.Of(0);
    }

    // One weather: its cloud cover and the effects it plays, scaled by the weight the ecosystem gives it.
    [CreateAssetMenu]
    public partial class WeatherProfile : ScriptableObject
    {
        public float cumulus = 0.2f;
        public float nimbus;
        public FXProfile[] FX = new FXProfile[0];
        public float weight { get; private set; }

        public void SetWeatherWeight(float value)
        {
            weight = value;
            foreach (var fx in FX) if (fx) fx.PlayEffect(value);
        }
    }

    // A weather and how much of it is in the blend.
    [Serializable]
    public partial class WeatherRelation
    {
        public WeatherProfile profile;
        public float weight;
    }

    // An effect a weather plays on the sphere; the weight says how strongly.
    public abstract partial class FXProfile : ScriptableObject
    {
        [NonSerialized] public CozyWeather weatherSphere;
        public float weight { get; private set; }

        public virtual void InitializeEffect(CozyWeather weather)
        {
            weatherSphere = weather;
        }

        public virtual void PlayEffect(float value)
        {
            weight = Mathf.Clamp01(value);
        }
    }

    public partial class ParticleFX : FXProfile { }
    public partial class AudioFX : FXProfile { }
    public partial class FilterFX : FXProfile { }
}
