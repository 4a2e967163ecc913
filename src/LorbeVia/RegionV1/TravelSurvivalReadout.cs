/*
 * Holds survival values for display: a presence flag, cold and food fractions in 0 to 1,
 * protection points, danger flags and text labels. Clear resets only the presence and danger flags
 * and leaves the rest. SetPreview fills fixed sample values, marked as mock, in a calm or danger
 * variant.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV1
{
    public sealed class TravelSurvivalReadout : MonoBehaviour
    {
        public bool HasData;
        [Range(0,1)] public float ColdExposure;
        [Range(0,1)] public float FoodRemaining;
        public float ProtectionPoints;
        public bool ColdDanger;
        public bool HungerDanger;
        public bool MockData = true;
        public string ColdStage = "";
        public string HungerStage = "";
        public string TemperatureTrend = "";
        public string Factors = "";

        public void Clear()
        {
            HasData = false;
            ColdDanger = HungerDanger = false;
        }

        public void SetPreview(bool danger = false)
        {
            HasData = true;
            // Preview values are always marked as mock, whichever variant is chosen.
            MockData = true;
            ColdExposure = danger ? .78f : .22f;
            FoodRemaining = danger ? .12f : .76f;
            ProtectionPoints = 24;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold";
            HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }
}
