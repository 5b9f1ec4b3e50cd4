using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Elnevel.RuntimeConsole;
using Elnevel.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.Host
{
    /// <summary>
    /// What a player would see and hear now, as text, since nothing is drawn or heard here. It reads
    /// only the state the game's own objects hold: open windows and the console, the HUD's elements,
    /// the game's text lines that are shown, the main camera, the audio sources and particle systems
    /// that play. One line each:
    ///   [screen] window NAME
    ///   [screen] hud ELEMENT shown|hidden [VALUE]
    ///   [screen] text OBJECT: TEXT
    ///   [screen] camera POSITION EULER-ANGLES fov FOV
    ///   [sound] SOURCE: CLIP volume V
    ///   [sound] particles NAME
    /// </summary>
    internal static class Look
    {
        public static List<string> Lines()
        {
            var lines = new List<string>();
            Windows(lines);
            Hud(lines);
            Texts(lines);
            Camera main = Camera.main;
            if (main != null)
                lines.Add($"[screen] camera {main.transform.position} {main.transform.eulerAngles} fov {F(main.fieldOfView)}");
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
                if (source.isPlaying) lines.Add($"[sound] {source.gameObject.name}: {source.clip.name} volume {F(source.volume)}");
            foreach (ParticleSystem particles in Object.FindObjectsOfType<ParticleSystem>())
                if (particles.isPlaying) lines.Add($"[sound] particles {particles.gameObject.name}");
            return lines;
        }

        /// <summary>Each open window whose object is on screen, and the console window while it is up.</summary>
        private static void Windows(List<string> lines)
        {
            foreach (UIWindow window in Object.FindObjectsOfType<UIWindow>())
            {
                GameObject shown = window.Canvas != null ? window.Canvas.gameObject : window.gameObject;
                if (window.IsOpen && shown.activeInHierarchy) lines.Add($"[screen] window {window.gameObject.name}");
            }
            ConsoleController console = ConsoleController.Instance;
            if (console != null && console.window != null && console.window.gameObject.activeInHierarchy)
                lines.Add($"[screen] window {console.window.gameObject.name}");
        }

        /// <summary>The HUD's elements (its overlays too): shown when on screen, with the value a bar or meter shows.</summary>
        private static void Hud(List<string> lines)
        {
            UIManager ui = GameManager.UIManager;
            if (ui == null || ui.InGameHUD == null) return;
            foreach (ScreenElement element in ui.InGameHUD.GetComponentsInChildren<ScreenElement>(true))
            {
                Image image = element.targetImage;
                bool shown = element.gameObject.activeInHierarchy && element.IsShowing
                    && (image == null || (image.gameObject.activeInHierarchy && image.enabled && image.color.a > 0f));
                lines.Add($"[screen] hud {element.gameObject.name} {(shown ? "shown" : "hidden")}{Value(element)}");
            }
        }

        /// <summary>What a bar draws (its material's fill) or what a meter's counter reads, when the game set it.</summary>
        private static string Value(ScreenElement element)
        {
            if (element is StatusBar && Build.Get(element, "image") is Image bar && bar != null
                && bar.material != null && bar.material.HasProperty("_Fill"))
                return " " + F(bar.material.GetFloat("_Fill"));
            if (element is VisibilityMeter && Build.Get(element, "counterText") is TextBehaviour counter && counter != null
                && Read(counter) is string level && level.Length > 0)
                return " " + level;
            return "";
        }

        /// <summary>Each of the game's text lines that is shown, not faded out, and holds text.</summary>
        private static void Texts(List<string> lines)
        {
            foreach (TextBehaviour text in Object.FindObjectsOfType<TextBehaviour>())
            {
                if (!text.IsShowing) continue;
                string s = Read(text);
                // a faded-out line stays showing at alpha 0: not seen
                if (s == null || text.GetColor().a <= 0f) continue;
                // as drawn: rich-text tags (colour, gradient, sprite) are not shown as text
                if (!string.IsNullOrEmpty(s)) s = Regex.Replace(s, "<[^<>]+>", "").Replace('\n', ' ').Trim();
                if (!string.IsNullOrEmpty(s)) lines.Add($"[screen] text {text.gameObject.name}: {s}");
            }
        }

        /// <summary>A text line's text; null while it has no text component yet (nothing is drawn then).</summary>
        private static string Read(TextBehaviour text)
        {
            try { return text.GetString(); }
            catch (System.NullReferenceException) { return null; }
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
