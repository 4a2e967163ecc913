// Stand-in for the COZY weather asset (DistantLands.Cozy): the weather selection, written from src's calls.
using System;
using System.Collections.Generic;
using DistantLands.Cozy.Data;
using UnityEngine;

namespace DistantLands.Cozy
{
    // Holds the current weather and the weighted blend of weathers the sphere shows.
    [Serializable]
    public partial class CozyEcosystem
    {
        public enum EcosystemStyle { Manual }
        public EcosystemStyle weatherSelectionMode = EcosystemStyle.Manual;
        public WeatherProfile currentWeather;
        // The weather last taken over; a differing currentWeather starts a transition.
        public WeatherProfile weatherChangeCheck;
        public List<WeatherRelation> weightedWeatherProfiles = new List<WeatherRelation>();
        public bool removeProfilesWithNoWeight = true;
        [Tooltip("Seconds a change of weather takes to blend in.")]
        public float transitionTime = 10;
        bool transitioning;

        // One frame: a newly set weather blends in, the others fade out, then every weather gets its weight.
        public void Tick(float dt)
        {
            if (weightedWeatherProfiles == null) weightedWeatherProfiles = new List<WeatherRelation>();
            if (currentWeather != weatherChangeCheck)
            {
                weatherChangeCheck = currentWeather;
                if (currentWeather && !weightedWeatherProfiles.Exists(r => r.profile == currentWeather))
                    weightedWeatherProfiles.Add(new WeatherRelation { profile = currentWeather, weight = 0 });
                transitioning = true;
            }
            if (transitioning)
            {
                float step = transitionTime > 0 ? dt / transitionTime : 1;
                bool done = true;
                foreach (var r in weightedWeatherProfiles)
                {
                    r.weight = Mathf.MoveTowards(r.weight, r.profile == currentWeather ? 1 : 0, step);
                    done &= Mathf.Approximately(r.weight, r.profile == currentWeather ? 1 : 0);
                }
                if (done)
                {
                    transitioning = false;
                    if (removeProfilesWithNoWeight) weightedWeatherProfiles.RemoveAll(r => r.weight <= 0);
                }
            }
            foreach (var r in weightedWeatherProfiles) if (r.profile) r.profile.SetWeatherWeight(r.weight);
        }
    }

    [DefaultExecutionOrder(-60)]
    public partial class CozyWeatherModule : MonoBehaviour
    {
        public CozyEcosystem ecosystem = new CozyEcosystem();

        void Awake()
        {
            // A sphere set up without weather starts clear, as the installed presets would.
            if (ecosystem == null) ecosystem = new CozyEcosystem();
            if (!ecosystem.currentWeather)
            {
                var clear = Resources.Load<WeatherProfile>("Profiles/Weather Profiles/Clear");
                if (!clear) { clear = ScriptableObject.CreateInstance<WeatherProfile>(); clear.name = "Clear"; }
                ecosystem.currentWeather = ecosystem.weatherChangeCheck = clear;
                ecosystem.weightedWeatherProfiles.Add(new WeatherRelation { profile = clear, weight = 1 });
            }
        }

        void Update()
        {
            ecosystem.Tick(Time.deltaTime);
        }
    }

    // Marks the particle systems a weather effect plays under the sphere.
    public partial class CozyParticles : MonoBehaviour { }
}
