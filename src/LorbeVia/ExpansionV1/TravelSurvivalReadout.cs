/*
 * Holds survival values for a display. Clear marks the readout as empty, and SetPreview fills in
 * fixed sample values for either a safe or a danger state.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.ExpansionV1
{
    public sealed class TravelSurvivalReadout:MonoBehaviour
    {
        public bool HasData;
        [Range(0,1)]public float ColdExposure;
        [Range(0,1)]public float FoodRemaining;
        public float ProtectionPoints;
        public bool ColdDanger;
        public bool HungerDanger;
        public bool MockData = true;
        public string ColdStage="";
        public string HungerStage="";
        public string TemperatureTrend="";
        public string Factors="";
        public void Clear()
        {
            HasData=false;
            // The other values keep what they held before, and MockData is not reset.
            ColdDanger=HungerDanger=false;
        }
        /// <summary>
        /// danger chooses between two fixed sets, for example cold exposure 0.78 with food 0.12
        /// versus 0.22 with 0.76. Protection points and the temperature trend are the same in both
        /// sets.
        /// </summary>
        public void SetPreview(bool danger=false)
        {
            HasData=true;MockData=true;
            ColdExposure=danger?0.78f:0.22f;
            FoodRemaining=danger?0.12f:0.76f;
            ProtectionPoints=24;
            ColdDanger=HungerDanger=danger;
            ColdStage=danger?"Hypothermic":"Cold";
            HungerStage=danger?"Hungry":"Fed";
            TemperatureTrend="Cooling down";
            Factors="Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }
}
