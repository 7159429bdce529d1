/*
 * Shows an IMGUI window, opened and closed by a flight-scene launcher button, with action buttons
 * and one control per public static field of SmokeTuning found by reflection. Bool fields become
 * toggles that are written back on every GUI pass. Float and int fields go through NumberField,
 * which writes a value only when the typed text parses. Typed text is kept per field name, because
 * IMGUI rebuilds every control on each pass and would otherwise replace half-typed text with the
 * field's current value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// The settings window, opened from the toolbar button in flight: the mod's switch, every
    /// tunable, saving and resetting them, and the diagnostics.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Reassigned from GUILayout.Window on each pass, so a drag moves the window for good.
        /// </summary>
        private Rect win = new Rect(80, 80, 460, 640);
        private Vector2 scroll;
        private bool open;
        private ApplicationLauncherButton button;

        /// <summary>Text typed into each number field; the field keeps its value until the text parses.</summary>
        private readonly Dictionary<string, string> typed = new Dictionary<string, string>();

        private void Start()
        {
            // The button's two callbacks only set open, and the plain white texture serves as its
            // icon.
            button = ApplicationLauncher.Instance.AddModApplication(() => open = true, () => open = false,
                null, null, null, null, ApplicationLauncher.AppScenes.FLIGHT, Texture2D.whiteTexture);
        }

        private void OnDestroy()
        {
            if (button != null) ApplicationLauncher.Instance.RemoveModApplication(button);
        }

        private void OnGUI()
        {
            // The window id is fixed, and Draw runs on every GUI event while the window is open.
            if (open) win = GUILayout.Window(834623, win, Draw, ModSettings.DisplayName);
        }

        private void Draw(int id)
        {
            ModSettings.Enabled = GUILayout.Toggle(ModSettings.Enabled, "Mod enabled");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save")) SmokeTuningConfig.Save();
            if (GUILayout.Button("Reset to defaults"))
            {
                SmokeTuningConfig.ResetToDefaults();
                // Cleared so the fields show the restored defaults rather than text typed before
                // the reset.
                typed.Clear();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(SmokeTuningConfig.ChangedCount() + " values differ from the defaults");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Dump trail")) TrailDump.Request();
            if (GUILayout.Button("Measure light")) LightProbe.Request();
            if (GUILayout.Button("EVE dump")) EveCalibOverlay.DumpFrames = 3;
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(EveCalibOverlay.DumpStatus)) GUILayout.Label(EveCalibOverlay.DumpStatus);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Reload DLL")) HotReloadSupport.Request();
            if (GUILayout.Button("Retry shadow maps")) TrailShadowMaps.Retry();
            GUILayout.EndHorizontal();

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(420));
            foreach (FieldInfo f in typeof(SmokeTuning).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // Constants, readonly fields and the two named fields get no control, and neither
                // does any field that is not bool, float or int.
                if (f.IsLiteral || f.IsInitOnly || f.Name == "ModEnabled" || f.Name == "ConfigVersion") continue;
                if (f.FieldType == typeof(bool))
                    f.SetValue(null, GUILayout.Toggle((bool)f.GetValue(null), f.Name));
                else if (f.FieldType == typeof(float) || f.FieldType == typeof(int))
                    NumberField(f);
            }
            GUILayout.EndScrollView();
            // Only the top 22 pixels act as the drag handle; the large width just spans the whole
            // window.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        /// <summary>A text field that sets the tunable only when the text parses; bad text is refused.</summary>
        private void NumberField(FieldInfo f)
        {
            string shown = System.Convert.ToString(f.GetValue(null), CultureInfo.InvariantCulture);
            string text;
            // Once the user has edited a field, the typed text is shown instead of the field's
            // value until a reset clears it.
            if (!typed.TryGetValue(f.Name, out text)) text = shown;
            GUILayout.BeginHorizontal();
            GUILayout.Label(f.Name, GUILayout.Width(220));
            string now = GUILayout.TextField(text, GUILayout.Width(120));
            object value = Parse(f, now);
            // Acts only when the text was edited. A parsed value is written at once. Bad text is
            // logged once per edit and the field keeps its old value. Either way the text is
            // stored so the user can keep typing.
            if (now != text)
            {
                if (value != null) f.SetValue(null, value);
                else Debug.LogWarning("[PlumeTrails] settings: '" + now + "' is not a number for " + f.Name + ", kept " + shown);
                typed[f.Name] = now;
            }
            // Shown on every pass while the text does not parse, for example an empty field or a
            // lone minus sign.
            if (value == null) GUILayout.Label("refused");
            GUILayout.EndHorizontal();
        }

        private static object Parse(FieldInfo f, string s)
        {
            float fv;
            int iv;
            // Invariant culture makes the point the decimal separator. NumberStyles.Float accepts
            // a sign, a point and an exponent, but no thousands separators. Example: "1e3" gives
            // 1000 for a float field, while an int field refuses both "1.5" and "1e3".
            if (f.FieldType == typeof(float) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out fv)) return fv;
            if (f.FieldType == typeof(int) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv)) return iv;
            return null;
        }
    }
}
