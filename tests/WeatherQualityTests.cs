/*
 * Drives the demo scene through the Game host and checks the weather looks, the graphics quality
 * settings and the frame overlay. Each test opens its own Game in a using block and waits for
 * on-screen text. It then presses keys or clicks labelled buttons, and reads static game state,
 * scene components and PlayerPrefs. Grade reads the colour adjustment from the "Weather grade"
 * volume, so the night and day saturation can be compared.
 */
using System;
using System.Linq;
using Host;
using MeldeMex;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Tests
{
    /// <summary>Weather, graphics quality and the performance overlay of the core game in
    /// MeldeMex_Demo.</summary>
    public sealed class WeatherQualityTests
    {
        /// <summary>
        /// Single throws if the volume's profile holds no ColorAdjustments or more than one.
        /// </summary>
        static ColorAdjustments Grade() =>
            GameObject.Find("Weather grade").GetComponent<Volume>().profile.components.OfType<ColorAdjustments>().Single();

        [Fact]
        public void WeatherButtonsPickALookAndTheCycleTurns()
        {
            using var game = new Game(Scenes.Demo);
            game.WaitFor("Mundo carregado");
            // Nothing saved: a rainy night.
            Assert.Equal("Noite chuvosa", WeatherDirector.Current);
            game.Wait(4f);
            var sun = Game.Find<WeatherDirector>().GetComponent<Light>();
            var rain = GameObject.Find("Rain").GetComponent<ParticleSystem>();
            Assert.True(rain.emission.rateOverTimeMultiplier > 0f);
            Assert.True(Grade().saturation.value < -20f, "the night grade desaturates");

            game.Press(KeyCode.P);
            game.WaitFor("CLIMA: NOITE CHUVOSA");
            // From the rainy night, Período switches to day while the look still reads Tempestade.
            // Chuva then gives the plain day mode, which is saved as its int under cv.weather.v2.
            Assert.True(game.Click("Período"));
            game.WaitFor("Agora é dia");
            Assert.Equal("Tempestade", WeatherDirector.Current);
            Assert.True(game.Click("Chuva"));
            game.WaitFor("CLIMA: DIA");
            Assert.Equal((int)WeatherMode.Day, PlayerPrefs.GetInt("cv.weather.v2"));
            game.Wait(6f);
            // After six seconds of day there is no rain emission, the sun's intensity is between
            // 1.1 and 1.3, and darkness is below 0.1.
            Assert.Equal(0f, rain.emission.rateOverTimeMultiplier);
            Assert.InRange(sun.intensity, 1.1f, 1.3f);
            Assert.True(WeatherDirector.Darkness < 0.1f && Grade().saturation.value > -4f, "the day grade is back");

            // The stored cycle runs Day, then Storm from 80 s.
            game.Press(KeyCode.P);
            // Auto is set directly after P is pressed again. After one second the cycle reads Dia,
            // and after 80 more seconds, 81 in all, it is past the 80 s point and reads
            // Tempestade.
            WeatherDirector.Mode = WeatherMode.Auto;
            game.Wait(1f);
            Assert.Equal("Dia", WeatherDirector.Current);
            game.Wait(80f);
            Assert.Equal("Tempestade", WeatherDirector.Current);
            Assert.True(rain.emission.rateOverTimeMultiplier > 0f, "the cycle's storm rains");
        }

        [Fact]
        public void QualitySetsRenderScaleAndMsaaUntilQuitAndWindToggles()
        {
            using var game = new Game(Scenes.Demo);
            game.WaitFor("Mundo carregado");
            var asset = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
            // Level 1 gives render scale 0.9. Each Qualidade click steps on: Alto gives 1.0, then
            // Baixo gives 0.75 with MSAA at 1 and 0 saved. The status line then shows 75% of
            // 1920×1080.
            PerformanceSettings.Level = 1;
            Assert.Equal(0.9f, asset.renderScale);
            game.Press(KeyCode.P);
            Assert.True(game.Click("Qualidade"));
            game.WaitFor("Qualidade dos efeitos: Alto");
            Assert.Equal(1f, asset.renderScale);
            Assert.True(game.Click("Qualidade"));
            game.WaitFor("Qualidade dos efeitos: Baixo");
            Assert.Equal(0.75f, asset.renderScale);
            Assert.Equal(1, asset.msaaSampleCount);
            Assert.Equal(0, PlayerPrefs.GetInt("cv.quality.v1"));
            game.WaitFor("Baixo  ·  1920×1080 @75%");

            var wind = GameObject.Find("Wind streaks").GetComponent<ParticleSystem>();
            Assert.True(wind.isPlaying);
            // Vento stops the streaks and saves 0 under cv.wind.v1, and a second click plays them
            // again.
            Assert.True(game.Click("Vento"));
            game.WaitFor("Vento desligado");
            Assert.False(wind.isPlaying);
            Assert.Equal(0, PlayerPrefs.GetInt("cv.wind.v1"));
            Assert.True(game.Click("Vento"));
            Assert.True(wind.isPlaying);

            // After Quit the asset reads 1, not the 0.9 that level 1 set.
            PerformanceSettings.Level = 1;
            game.Driver.Quit();
            // The project asset's own full scale comes back.
            Assert.Equal(1f, asset.renderScale);
        }

        [Fact]
        public void F3TogglesTheFrameOverlay()
        {
            using var game = new Game(Scenes.Demo);
            // Visible is forced on so the overlay shows whatever was saved before.
            PerfMonitor.Visible = true;
            // The figures are static across runs, so they are cleared before the frames fill them.
            PerfMonitor.Fps = PerfMonitor.FrameMs = 0f;
            game.Wait(1f);
            game.WaitFor("FPS 60  ·  16.7 ms  ·  offline");
            Assert.InRange(PerfMonitor.Fps, 59f, 61f);
            // A p95 between 16 and 17.5 ms fits 60 FPS frames, since 1000 / 60 ≈ 16.7 ms.
            PerfMonitor.Instance.TakeSample(out float average, out float slowest, out _, out float p95);
            Assert.InRange(average, 59f, 61f);
            Assert.InRange(p95, 16f, 17.5f);
            game.Press(KeyCode.F3);
            game.Wait(0.5f);
            Assert.DoesNotContain("FPS", game.Screen());
            // GetInt defaults to 1, so a missing key fails this check just as a stored 1 would.
            Assert.Equal(0, PlayerPrefs.GetInt("cv.perf.overlay", 1));
            game.Press(KeyCode.F3);
            game.WaitFor("FPS 60");
        }
    }
}
