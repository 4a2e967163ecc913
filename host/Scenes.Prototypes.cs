/*
 * Builds two standalone scenes. ValeDoMusgo lays a quest line along +z, with the guide at 6 m, the
 * guardian at 20 m, the relic at 26 m and the exit arch at 40 m, hands the hero, guardian and four
 * HUD texts to PrototypeGame, and adds touch controls wired to the hero and ProximityAction.
 * TundraPreview places a survey camera and gives it, with the demo map, to TundraWorldPreview.
 */
using MeldeMex;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        public const string ValeDoMusgo = "ValeDoMusgo";
        public const string TundraPreview = "TundraPreview";

        static partial void RegisterPrototypes()
        {
            Add(ValeDoMusgo, BuildValeDoMusgo);
            Add(TundraPreview, BuildTundraPreview);
        }

        /// <summary>The old quest prototype: the hero in the glade, the guide, the guardian in the
        /// ruins, the relic behind it and the exit arch, with the four texts the scene hands to SetUI.</summary>
        static void BuildValeDoMusgo()
        {
            Sun();
            Ground("Glade", Vector3.zero, 120f);
            var heroObject = new GameObject("Hero");
            var body = heroObject.AddComponent<CharacterController>();
            // With Unity's default 2 m height, a centre 1 m up puts the capsule's bottom at the
            // hero's feet.
            body.center = new Vector3(0f, 1f, 0f);
            var hero = heroObject.AddComponent<HeroController>();
            var rig = new GameObject("Rig");
            rig.transform.SetParent(heroObject.transform, false);
            hero.visual = rig.transform;
            // The rig child is both the hero's visual and the body SimpleRigMotion moves.
            rig.AddComponent<SimpleRigMotion>().body = rig.transform;
            var camera = MainCamera();
            camera.gameObject.AddComponent<OrbitCamera>().target = heroObject.transform;

            var enemyObject = new GameObject("Guardian");
            enemyObject.transform.position = new Vector3(0f, 0f, 20f);
            var enemy = enemyObject.AddComponent<EnemyController>();

            Action("Guide", ProximityAction.ActionKind.Guide, new Vector3(0f, 0f, 6f));
            Action("Relic", ProximityAction.ActionKind.Relic, new Vector3(0f, 0f, 26f));
            Action("Exit Arch", ProximityAction.ActionKind.Exit, new Vector3(0f, 0f, 40f));

            var game = new GameObject("Prototype Game").AddComponent<PrototypeGame>();
            game.Hero = hero;
            game.Enemy = enemy;
            var canvas = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)).transform;
            // The four texts are passed in the order objective, prompt, health, toast; each is a
            // bare Text under the HUD canvas.
            game.SetUI(HudText(canvas, "Objective"), HudText(canvas, "Prompt"), HudText(canvas, "Health"), HudText(canvas, "Toast"));

            // The touch controls: the stick in the lower left, the attack and interact buttons on the right.
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            // Unity UI needs both the GraphicRaycaster on the canvas and an EventSystem with an
            // input module to deliver presses; without either, the stick and buttons get no
            // events.
            new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.EventSystems.StandaloneInputModule));
            var stick = (RectTransform)new GameObject("Joystick", typeof(RectTransform), typeof(Image)).transform;
            stick.SetParent(canvas, false);
            // Anchored to the bottom-left corner, the stick's centre sits 160 px right of and
            // above it.
            stick.anchorMin = stick.anchorMax = Vector2.zero;
            stick.anchoredPosition = new Vector2(160f, 160f);
            stick.sizeDelta = new Vector2(200f, 200f);
            var knob = (RectTransform)new GameObject("Knob", typeof(RectTransform), typeof(Image)).transform;
            knob.SetParent(stick, false);
            knob.sizeDelta = new Vector2(80f, 80f);
            // The knob ignores raycasts, so presses over it reach the stick image underneath.
            knob.GetComponent<Image>().raycastTarget = false;
            stick.gameObject.AddComponent<MobileJoystick>().knob = knob;
            // Atacar calls the hero's attack; Interagir calls the static
            // ProximityAction.MobileActivate rather than any one action.
            TouchButton(canvas, "Atacar", new Vector2(-160f, 160f)).onClick.AddListener(hero.MobileAttack);
            TouchButton(canvas, "Interagir", new Vector2(-160f, 300f)).onClick.AddListener(ProximityAction.MobileActivate);
        }

        static Button TouchButton(Transform canvas, string label, Vector2 position)
        {
            var rect = (RectTransform)new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button)).transform;
            rect.SetParent(canvas, false);
            // Anchored to the bottom-right corner, so the caller's negative x counts in from the
            // right edge: (-160, 160) puts the button 160 px left of and above it.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(120f, 120f);
            // The label is a Text child named Label showing the same string as the button's name.
            HudText(rect, "Label").text = label;
            return rect.GetComponent<Button>();
        }

        static void Action(string name, ProximityAction.ActionKind kind, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            // Each trigger's 2.5 m radius sets how close the hero must come; the guide covers z
            // 3.5 to 8.5 and the relic z 23.5 to 28.5, leaving the guardian at z = 20 outside
            // both.
            trigger.radius = 2.5f;
            go.AddComponent<ProximityAction>().kind = kind;
        }

        static Text HudText(Transform canvas, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            // Parented without keeping its world position, so the text keeps its default local
            // layout under the canvas or button.
            go.transform.SetParent(canvas, false);
            return go.GetComponent<Text>();
        }

        /// <summary>The survey scene: a free camera over every chunk of the tundra map.</summary>
        static void BuildTundraPreview()
        {
            Sun();
            var camera = MainCamera("Survey Camera");
            // Above and south of the demo map's two chunks (x -500…-300, z -100…0).
            camera.transform.position = new Vector3(-400f, 120f, -210f);
            // Pitched 35° down and facing +z, toward the chunks north of the camera.
            camera.transform.rotation = Quaternion.Euler(35f, 0f, 0f);
            var preview = new GameObject("Tundra Preview").AddComponent<TundraWorldPreview>();
            preview.map = DemoMap();
            preview.surveyCamera = camera;
        }
    }
}
