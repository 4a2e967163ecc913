// Stand-in for the Stylized Water 3 asset (StylizedWater3): wave profiles and the CPU wave height, written from src's calls.
using System;
using Unity.Mathematics;
using UnityEngine;

namespace StylizedWater3
{
    // A stack of wave layers. Each layer is a travelling wave: a wavelength, a height, a steepness and a heading in degrees.
    [CreateAssetMenu]
    public partial class WaveProfile : ScriptableObject
    {
        [Serializable]
        public partial class Wave
        {
            public float waveLength = 10;
            public float amplitude = 0.25f;
            public float steepness = 0.2f;
            public float direction;
        }

        public Wave[] layers = new Wave[0];
        public float averageWavelength, averageAmplitude, averageSteepness;
        // One pixel per layer (wavelength, amplitude, steepness, direction), the table the water shader reads.
        public Texture2D shaderParametersLUT;

        public void RecalculateAverages()
        {
            averageWavelength = averageAmplitude = averageSteepness = 0;
            if (layers == null || layers.Length == 0) return;
            foreach (var w in layers) { averageWavelength += w.waveLength; averageAmplitude += w.amplitude; averageSteepness += w.steepness; }
            averageWavelength /= layers.Length; averageAmplitude /= layers.Length; averageSteepness /= layers.Length;
        }

        public void UpdateShaderParameters()
        {
            int n = Mathf.Max(1, layers != null ? layers.Length : 0);
            if (!shaderParametersLUT || shaderParametersLUT.width != n)
            {
                if (shaderParametersLUT) Destroy(shaderParametersLUT);
                shaderParametersLUT = new Texture2D(n, 1, TextureFormat.RGBAFloat, false, true) { name = name + " parameters" };
            }
            var pixels = new Color[n];
            for (int i = 0; layers != null && i < layers.Length; i++) pixels[i] = new Color(layers[i].waveLength, layers[i].amplitude, layers[i].steepness, layers[i].direction);
            shaderParametersLUT.SetPixels(pixels);
            shaderParametersLUT.Apply();
        }

        public void ApplyToMaterial(Material material)
        {
            if (!material) return;
            if (!shaderParametersLUT) UpdateShaderParameters();
            material.SetTexture("_WaveProfile", shaderParametersLUT);
            material.SetFloat("_WaveProfileLayers", layers != null ? layers.Length : 0);
            material.SetFloat("_WaveProfileAverageAmplitude", averageAmplitude);
        }
    }

    // The water shader's wave sum done on the CPU, so floating things and the shore see the same surface.
    public static partial class Gerstner
    {
        const float Gravity = 9.8f;

        // Height of the surface at pos: each layer up to maxLayer is amp * sin(k (d · pos) - sqrt(g k) time),
        // d being the layer's heading (sin, cos) and k = 2π / wavelength, scaled by strength.y and attenuation.
        // A scale above 0 stretches every wavelength by it. n receives the surface slope (dh/dx, dh/dz).
        public static float ComputeHeight(WaveProfile profile, float scale, float2 pos, ref float attenuation, ref float time, ref float2 n, ref float3 strength, int maxLayer)
        {
            float height = 0; float2 slope = 0;
            if (profile && profile.layers != null)
            {
                int last = Mathf.Min(maxLayer, profile.layers.Length - 1);
                for (int i = 0; i <= last; i++)
                {
                    var w = profile.layers[i];
                    if (w == null || w.waveLength <= 0) continue;
                    float k = 2 * Mathf.PI / (w.waveLength * (scale > 0 ? scale : 1));
                    float a = w.direction * Mathf.Deg2Rad;
                    float2 d = new float2(Mathf.Sin(a), Mathf.Cos(a));
                    float phase = k * (d.x * pos.x + d.y * pos.y) - Mathf.Sqrt(Gravity * k) * time;
                    height += w.amplitude * Mathf.Sin(phase);
                    slope += d * (w.amplitude * k * Mathf.Cos(phase));
                }
            }
            float s = strength.y * attenuation;
            n = slope * s;
            return height * s;
        }
    }
}
