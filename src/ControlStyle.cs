/*
 * Stores the selected ControlMode in PlayerPrefs and caches it in a static int after the first
 * read, so later reads don't touch PlayerPrefs. It also supplies a display name and a multi-line
 * help text for each mode.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// The player's chosen control style, remembered between runs in the local preferences.
    /// </summary>
    public static class ControlStyle
    {
        private const string Key = "cv.controlStyle";
        /// <summary>
        /// -1 means PlayerPrefs has not been read yet. If the key is absent, the mode becomes the
        /// value 0.
        /// </summary>
        private static int cached = -1;

        public static ControlMode Mode
        {
            get
            {
                if (cached < 0)
                {
                    cached = PlayerPrefs.GetInt(Key, 0);
                }
                return (ControlMode)cached;
            }
            set
            {
                cached = (int)value;
                PlayerPrefs.SetInt(Key, cached);
                // Each change is written to PlayerPrefs and saved right away.
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Any value other than Priston or WoW falls through to "Zelda", including integers that
        /// match no defined mode.
        /// </summary>
        public static string Name(ControlMode mode) => mode switch
        {
            ControlMode.Priston => "Priston / MU",
            ControlMode.WoW => "WoW",
            _ => "Zelda",
        };

        /// <summary>
        /// As in Name, every value other than Priston and WoW gets the last help text.
        /// </summary>
        public static string Help(ControlMode mode) => mode switch
        {
            ControlMode.Priston => "CLIQUE E SEGURE no chão para andar  ·  CLIQUE no monstro para atacar\n" +
                "SEGURAR no monstro continua atacando  ·  WASD também anda\n" +
                "SETAS ou BOTÃO DIREITO giram a câmera  ·  ela nunca gira sozinha",
            ControlMode.WoW => "BOTÃO DIREITO gira câmera e herói  ·  ESQUERDO arrastando só a câmera\n" +
                "W/S frente e ré  ·  A/D giram (com botão direito: passo lateral)\n" +
                "OS DOIS BOTÕES correm  ·  a câmera volta para trás ao andar",
            _ => "WASD anda em relação à câmera  ·  TAB ou CLIQUE trava no alvo\n" +
                "Travado: a câmera mira o monstro e A/D andam em círculo nele\n" +
                "ARRASTE com o mouse para olhar em volta  ·  ESC solta o alvo",
        };
    }
}
