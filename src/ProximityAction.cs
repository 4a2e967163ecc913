using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Small proximity trigger for the joystick-only prototype.
    /// PrototypeGame.Instance supplies the hero, the prompt text, and the
    /// objective progression.
    /// </summary>
    public class ProximityAction : MonoBehaviour
    {
        public enum ActionKind { Guide, Relic, Exit }

        /// <summary>
        /// The action in range and available right now. The on-screen button triggers it.
        /// </summary>
        public static ProximityAction Current;

        public ActionKind kind;
        public float range = 2.5f;
        public string prompt = "[E] Interagir";

        bool inside;

        void Update()
        {
            var hero = PrototypeGame.Instance ? PrototypeGame.Instance.Hero : null;
            // Distance is full 3D and must be strictly below the range.
            inside = hero && Vector3.Distance(hero.transform.position, transform.position) < range;
            if (!inside)
            {
                // Only the action that was showing the shared prompt clears it, so one in range keeps
                // its prompt.
                if (Current != this) return;
                Current = null;
                if (PrototypeGame.Instance) PrototypeGame.Instance.ClearPrompt();
                return;
            }
            // The guide is always available. The relic needs the guardian defeated, and the exit
            // needs the relic.
            bool available = (kind != ActionKind.Relic || PrototypeGame.Instance.EnemyDefeated) &&
                             (kind != ActionKind.Exit || PrototypeGame.Instance.HasRelic);
            if (!available)
            {
                if (Current == this) Current = null;
                PrototypeGame.Instance.ClearPrompt();
                return;
            }
            Current = this;
            PrototypeGame.Instance.ShowPrompt(prompt);
            // Either E or Return triggers it.
            if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Return)) Activate();
        }

        public void Activate()
        {
            // Uses the range result from the last Update, so the button works only while the hero
            // is in range.
            if (!inside || !PrototypeGame.Instance) return;
            switch (kind)
            {
                case ActionKind.Guide: PrototypeGame.Instance.BeginQuest(); break;
                case ActionKind.Relic:
                    ImpactFx.Spawn(transform.position, new Color(1f, 0.76f, 0.23f), 0.85f, 0.6f);
                    PrototypeGame.Instance.OnRelicCollected();
                    // The relic's object is switched off so it stops offering itself, and its prompt
                    // and the on-screen button go with it.
                    Current = null;
                    PrototypeGame.Instance.ClearPrompt();
                    gameObject.SetActive(false);
                    break;
                case ActionKind.Exit:
                    // The relic is checked again here because Activate can be called directly.
                    if (PrototypeGame.Instance.HasRelic) PrototypeGame.Instance.Complete();
                    break;
            }
        }

        /// <summary>Activates the current action from an on-screen button.</summary>
        public static void MobileActivate() { if (Current) Current.Activate(); }
    }
}
