using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrateLor.CinematicExplosionsFree;
using Elsalio;
using GalriDex;
using Host;
using MeldeMex.LorbeVia;
using Quaranix;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    /// <summary>The tool and effect components, each in its host scene.</summary>
    public sealed class ToolsTests
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        static GameObject Named(string name) =>
            Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(t => t.name == name).gameObject;

        /// <summary>The lake builds its depth collider and the overlay quad on the camera, hands the
        /// probe's reflection to its renderer, and knows when the camera flies under the water.</summary>
        [Fact]
        public void LakeBuildsItsVolumeAndSeesTheCameraGoUnder()
        {
            using var game = new Game(Scenes.Lake);
            var lake = Game.Find<LakeTool>();
            game.Wait(0.1f);
            // 20 × 20 at the surface, 20 deep below it.
            Assert.Equal(new Bounds(new Vector3(0f, -10f, 0f), new Vector3(20f, 20f, 20f)), lake.boxCollider.bounds);
            var quad = Camera.main.transform.Find("UnderwaterQuad");
            Assert.Equal(0f, quad.GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_WaterHeight"));
            Assert.InRange(quad.localScale.y, 0.35f, 0.37f);
            Assert.False((bool)typeof(LakeTool).GetField("isCurrentlyUnderwater", Private).GetValue(lake));
            game.Hold(KeyCode.W, 0.7f);
            game.Hold(KeyCode.Q, 0.2f);
            Assert.True(Camera.main.transform.position.y < 0f);
            Assert.True((bool)typeof(LakeTool).GetField("isCurrentlyUnderwater", Private).GetValue(lake));
            game.Wait(2f);
            var block = new MaterialPropertyBlock();
            lake.GetComponent<MeshRenderer>().GetPropertyBlock(block);
            Assert.Equal("Lake reflection", block.GetTexture("_ReflectionProbeTexture").name);
            Assert.NotNull(block.GetTexture("_TerrainHeightMap"));
            // Switched off and on again where it stands, the lake brings its overlay back.
            lake.enabled = false;
            game.Wait(0.1f);
            lake.enabled = true;
            game.Wait(0.1f);
            Assert.NotNull(Camera.main.transform.Find("UnderwaterQuad"));
        }

        [Fact]
        public void PathLodLiftsEachChildByItsIndex()
        {
            using var game = new Game(Scenes.Lake);
            var path = Game.Find<PathLODHeightMultiplier>().transform;
            Assert.Equal(new Vector3(0f, 0.06f, 0f), path.GetChild(3).localPosition);
        }

        /// <summary>The beam passes through the enemy in front of the turret, hurts it, raises the hit
        /// event and shows the impact; the dead enemy goes back to its pool.</summary>
        [Fact]
        public void LaserHurtsAnEnemyThatReturnsToItsPool()
        {
            using var game = new Game(Scenes.Laser);
            var laser = Game.Find<HS_Laser>();
            var hits = new List<GameObject>();
            laser.onHit.AddListener((target, damage) => hits.Add(target));
            var enemies = Object.FindObjectsByType<HS_Enemy>(FindObjectsSortMode.None);
            var enemy = enemies.Single(e => e.transform.position.x == 0f);
            game.Wait(1f);
            Assert.Equal(12f, laser.CurrentLength);
            Assert.All(hits, h => Assert.Same(enemy.gameObject, h));
            Assert.InRange(hits.Count, 50, 62);
            Assert.InRange(enemy.CurrentHealth, 68f, 72f);
            Assert.True(Named("Enemy Hit Sparks(Clone)").activeSelf);
            game.Wait(2.5f);
            Assert.False(enemy.gameObject.activeSelf);
            Assert.True(enemy.IsDead);
            Assert.All(enemies.Where(e => e != enemy), e => Assert.Equal(100f, e.CurrentHealth));
        }

        /// <summary>Crates drop from the spawner's pool, fall to the ground, shrink and come back.</summary>
        [Fact]
        public void FallingObjectsDropAndReturnToThePool()
        {
            using var game = new Game(Scenes.Laser);
            var spawner = Game.Find<HS_FallingObjects>().transform;
            game.Wait(1.6f);
            var out1 = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None).Where(b => b.name == "Crate(Clone)").ToArray();
            Assert.Equal(3, out1.Length);
            Assert.All(out1, b => Assert.Null(b.transform.parent));
            Assert.Contains(out1, b => b.position.y < 3f);
            game.Wait(3f);
            Assert.Same(spawner, out1[0].transform.parent);
            Assert.False(out1[0].gameObject.activeSelf);
        }

        /// <summary>When the burst's particles stop, it snaps back onto the turret's muzzle.</summary>
        [Fact]
        public void StoppedBurstGoesBackToItsParent()
        {
            using var game = new Game(Scenes.Laser);
            var burst = Named("Muzzle Burst").transform;
            game.Wait(0.5f);
            Assert.Null(burst.parent);
            game.Wait(1.5f);
            Assert.Equal("Muzzle", burst.parent.name);
            Assert.Equal(Vector3.zero, burst.localPosition);
        }

        /// <summary>LMB sends a scan wave that marks each tagged target as the ring reaches it; the
        /// camera renders depth for the scan shader.</summary>
        [Fact]
        public void ScanWaveMarksTargetsAsItReachesThem()
        {
            using var game = new Game(Scenes.Scanner);
            Assert.True((Camera.main.depthTextureMode & DepthTextureMode.Depth) != 0);
            int Markers() => Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Count(r => r.name == "Scan Marker(Clone)");
            game.Wait(0.5f);
            Assert.Equal(0, Markers());
            game.Press(KeyCode.Mouse0);
            game.Wait(0.5f);
            Assert.Equal(1, Markers());
            game.Wait(1.5f);
            Assert.Equal(4, Markers());
            Assert.Equal(new Vector3(0f, 2f, 38f), Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
                .Where(r => r.name == "Scan Marker(Clone)").Select(r => r.transform.position).OrderBy(p => p.z).Last());
        }

        /// <summary>The frame-rate buttons set the target frame rate; the explosion raises a camera
        /// impulse each time it is enabled.</summary>
        [Fact]
        public void FpsButtonsAndExplosionImpulse()
        {
            using var game = new Game(Scenes.Explosions);
            Assert.Contains("[button] FPS: 120", game.Screen());
            Assert.True(game.Click("FPS: 30"));
            Assert.Equal(30, Application.targetFrameRate);
            var raised = (System.Collections.IList)typeof(CinemachineImpulseSource).GetField("Raised", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            int before = raised.Count;
            var explosion = Game.Find<CustomImpulse>().gameObject;
            explosion.SetActive(false);
            explosion.SetActive(true);
            Assert.Equal(before + 1, raised.Count);
            Application.targetFrameRate = -1;
        }

        /// <summary>The arrow flies 30 m/s down the range and is gone after 2 s; the spine keeps its
        /// offset from the aiming proxy.</summary>
        [Fact]
        public void ArrowFliesAndSpineFollowsTheProxy()
        {
            using var game = new Game(Scenes.Archer);
            var arrow = Game.Find<HumanArcherArrow>();
            game.Wait(0.5f);
            Assert.InRange(arrow.transform.position.z, 15f, 16.5f);
            game.Wait(1.6f);
            Assert.False(arrow);
            var proxy = Game.Find<SpineProxy>().transform;
            proxy.rotation = Quaternion.Euler(0f, 30f, 0f);
            game.Wait(0.05f);
            Assert.InRange(Named("Spine").transform.eulerAngles.y, 39.9f, 40.1f);
        }

        /// <summary>The school spawns its fish, swims them, and both context-menu actions give a
        /// fresh school (play mode refills what was cleared).</summary>
        [Fact]
        public void FishSchoolSwimsAndItsMenuActionsRenewIt()
        {
            using var game = new Game(Scenes.Ambience);
            var school = Game.Find<FishSchool>();
            var fish = school.transform.Cast<Transform>().ToArray();
            Assert.Equal(12, fish.Length);
            Assert.Equal("Fish_011", fish[11].name);
            var at = fish[0].position;
            game.Wait(0.5f);
            Assert.InRange(Vector3.Distance(at, fish[0].position), 1f, 2f);
            foreach (var action in new[] { "Regenerate Fish", "Clear Fish" })
            {
                Assert.Equal("", game.Driver.Execute("call Fish School " + action));
                game.Wait(0.05f);
                var renewed = school.transform.Cast<Transform>().ToArray();
                Assert.Equal(12, renewed.Length);
                Assert.Empty(renewed.Intersect(fish));
                fish = renewed;
            }
        }

        /// <summary>The fog patch's emission comes from its area and its own material copy; the
        /// camera's fog quad fills the view.</summary>
        [Fact]
        public void FogPatchAndFogQuad()
        {
            using var game = new Game(Scenes.Ambience);
            var fog = Game.Find<LocalFog>();
            var mist = fog.GetComponentInChildren<ParticleSystem>();
            // π · 2² over the outer half of the radius (3/4 of the disc) at 3 per m².
            Assert.InRange(mist.emission.rateOverTime.constant, 28.2f, 28.4f);
            var material = mist.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            Assert.Equal("Fog puff (LocalFog Instance)", material.name);
            Assert.True(material.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(new Color(0.2f, 0.3f, 0.4f), material.GetColor("_EmissionColor"));
            var quad = Camera.main.transform.Find("FogQuad");
            Assert.Equal("Height fog", quad.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.InRange(quad.localScale.y, 0.35f, 0.37f);
            Assert.Null(quad.GetComponent<Collider>());
        }

        /// <summary>The sun gets the shadow-map capture hook, and the water sees the white stub until
        /// it renders.</summary>
        [Fact]
        public void WaterShadowHookOnTheSun()
        {
            using var game = new Game(Scenes.Ambience);
            var sun = Game.Find<Light>();
            Assert.NotNull(sun.GetComponent<WaterShadowMapCapture>());
            Assert.Single(sun.GetCommandBuffers(LightEvent.AfterShadowMap));
            Assert.Equal("WaterShadowStub", Shader.GetGlobalTexture("_WaterCascadeShadowMap").name);
            Assert.True((Camera.main.depthTextureMode & DepthTextureMode.Depth) != 0);
        }

        /// <summary>The rock collides through its mesh, and stops colliding while its art is hidden.</summary>
        [Fact]
        public void RockColliderFollowsItsMesh()
        {
            using var game = new Game(Scenes.Ambience);
            var rock = Game.Find<ModelBoundCollision>();
            var shape = rock.GetComponent<MeshCollider>();
            Assert.Same(rock.GetComponent<MeshFilter>().sharedMesh, shape.sharedMesh);
            Assert.True(Physics.Raycast(new Vector3(0f, 0.2f, 0f), Vector3.forward, out var hit, 20f));
            Assert.Same(shape, hit.collider);
            rock.GetComponent<MeshRenderer>().enabled = false;
            game.Wait(0.05f);
            Assert.False(shape.enabled);
        }
    }
}
