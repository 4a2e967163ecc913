/*
 * Tracks a short quest chain and shows it on screen: interaction calls set the progress flags in
 * turn, each posting a toast and refreshing the objective text, while Update clears expired toasts
 * and keeps the health readout current. SetUI must supply the text fields first; until then
 * notices, prompts and objectives are not shown.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex
{
    public class PrototypeGame : MonoBehaviour
    {
        public static PrototypeGame Instance;

        public HeroController Hero;
        public EnemyController Enemy;
        public bool HasQuest;
        public bool EnemyDefeated;
        public bool HasRelic;
        public bool Finished;

        Text objective, prompt, health, toast;
        float toastUntil;

        void Awake() { Instance = this; }

        public void SetUI(Text objectiveText, Text promptText, Text healthText, Text toastText)
        {
            objective = objectiveText;
            prompt = promptText;
            health = healthText;
            toast = toastText;
            Refresh();
        }

        public void Notify(string message)
        {
            if (!toast) return;
            toast.text = message;
            // Each notice stays 2.7 seconds, and a newer one replaces it and restarts the timer.
            toastUntil = Time.time + 2.7f;
        }

        public void BeginQuest()
        {
            HasQuest = true;
            Notify("A relíquia espera nas ruínas. Afaste o guardião e siga até o arco de saída.");
            Refresh();
        }

        public void OnEnemyDefeated()
        {
            EnemyDefeated = true;
            Notify("Guardião derrotado! A relíquia ficou para trás.");
            Refresh();
        }

        public void OnRelicCollected()
        {
            HasRelic = true;
            Notify("Relíquia da clareira coletada!");
            Refresh();
        }

        public void Complete()
        {
            // Only the first call completes the journey.
            if (Finished) return;
            Finished = true;
            Notify("Jornada concluída — obrigado por explorar o Vale do Musgo!");
            Refresh();
        }

        void Update()
        {
            if (toast && Time.time > toastUntil) toast.text = "";
            // Health is rounded up, so 42.3 shows as 43 / 100.
            if (health && Hero) health.text = $"❤  {Mathf.CeilToInt(Hero.Health)} / 100";
        }

        public void ShowPrompt(string value) { if (prompt) prompt.text = value; }
        public void ClearPrompt() { if (prompt) prompt.text = ""; }

        /// <summary>
        /// Shows the first unmet step in order, so flags set out of order still show the earlier
        /// goal: a relic without a defeated guardian shows the guardian objective.
        /// </summary>
        void Refresh()
        {
            if (!objective) return;
            if (Finished) { objective.text = "OBJETIVO  •  Jornada concluída"; return; }
            if (!HasQuest) { objective.text = "OBJETIVO  •  Encontre a guia na clareira"; return; }
            if (!EnemyDefeated) { objective.text = "OBJETIVO  •  Derrote o guardião nas ruínas"; return; }
            if (!HasRelic) { objective.text = "OBJETIVO  •  Colete a relíquia"; return; }
            objective.text = "OBJETIVO  •  Alcance o arco de saída";
        }
    }
}
