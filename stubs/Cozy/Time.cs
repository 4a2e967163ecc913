// Stand-in for the COZY weather asset (DistantLands.Cozy): the day clock, written from src's calls.
using System;
using DistantLands.Cozy.Data;
using UnityEngine;

namespace DistantLands.Cozy
{
    // A time of day held as the fraction of the day passed (0 = midnight, 0.5 = noon).
    [Serializable]
    public partial struct MeridiemTime
    {
        public float value;

        public MeridiemTime(float dayFraction)
        {
            value = Mathf.Repeat(dayFraction, 1);
        }

        public MeridiemTime(int hours, int minutes) : this((hours * 60 + minutes) / 1440f) { }

        public int hours => Mathf.FloorToInt(value * 24) % 24;
        public int minutes => Mathf.FloorToInt(value * 1440) % 60;

        public static explicit operator MeridiemTime(float dayFraction) => new MeridiemTime(dayFraction);
        public static explicit operator float(MeridiemTime time) => time.value;

        // 24-hour clock, as the HUDs print it: "06:18".
        public override string ToString() => hours.ToString("00") + ":" + minutes.ToString("00");
    }

    // Runs the clock: the time advances with game time at the profile's day length unless the profile pauses it.
    [DefaultExecutionOrder(-60)]
    public partial class CozyTimeModule : MonoBehaviour
    {
        public PerennialProfile perennialProfile;
        [SerializeField] float time = 0.5f;

        public MeridiemTime currentTime
        {
            get => new MeridiemTime(time);
            set => time = value.value;
        }

        void Awake()
        {
            // A sphere set up without a clock profile gets a running default one.
            if (!perennialProfile) perennialProfile = ScriptableObject.CreateInstance<PerennialProfile>();
        }

        void Start()
        {
            if (perennialProfile && perennialProfile.resetTimeOnStart) time = Mathf.Repeat(perennialProfile.startTime, 1);
        }

        void Update()
        {
            if (!perennialProfile || perennialProfile.pauseTime) return;
            float daySeconds = Mathf.Max(0.001f, perennialProfile.dayLengthMinutes * 60);
            time = Mathf.Repeat(time + Time.deltaTime / daySeconds, 1);
        }
    }
}
