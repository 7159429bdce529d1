// Stand-in for the game's toolbar (KSP.UI.Screens.ApplicationLauncher and ApplicationLauncherButton): mods add toggle buttons; the host clicks them.
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher : MonoBehaviour
    {
        public enum AppScenes
        {
            FLIGHT = 2
        }

        /// <summary>Made at the first scene that has the toolbar, then kept through scene changes.</summary>
        public static ApplicationLauncher Instance { get; private set; }

        /// <summary>True from the first frame of a scene with the toolbar until the next scene change.</summary>
        public static bool Ready { get; private set; }

        /// <summary>Stand-in only: the buttons in the toolbar, in the order they were added.</summary>
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        bool shown;

        /// <summary>HighLogic.LoadScene calls this once the new scene is set: every scene but the main menu has the toolbar.</summary>
        internal static void SceneLoaded(GameScenes scene)
        {
            bool has = scene != GameScenes.MAINMENU && scene != GameScenes.LOADING;
            if (Instance == null && has)
            {
                var go = new GameObject("ApplicationLauncher");
                DontDestroyOnLoad(go);
                go.AddComponent<ApplicationLauncher>();
            }
            Ready = false;
            if (Instance != null)
                Instance.shown = has;
        }

        void Awake()
        {
            Instance = this;
        }

        void Update()
        {
            if (shown)
                Ready = true;
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var go = new GameObject("AppButton " + (texture != null ? texture.name : Buttons.Count.ToString()));
            go.transform.parent = transform;
            var button = go.AddComponent<ApplicationLauncherButton>();
            button.onTrue = onTrue;
            button.onFalse = onFalse;
            button.onDisable = onDisable;
            Callback any = onTrue ?? onFalse;
            button.Mod = any != null && any.Method.DeclaringType != null ? any.Method.DeclaringType.Assembly.GetName().Name : "";
            Buttons.Add(button);
            if (onEnable != null)
                onEnable();
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            if (!Buttons.Remove(button))
                return;
            if (button.onDisable != null)
                button.onDisable();
            Destroy(button.gameObject);
        }
    }

    public class ApplicationLauncherButton : MonoBehaviour
    {
        internal Callback onTrue, onFalse, onDisable;

        /// <summary>Stand-in only: the name of the assembly (mod) whose code added the button.</summary>
        public string Mod;

        /// <summary>Stand-in only: whether the toggle is on.</summary>
        public bool IsOn { get; private set; }

        /// <summary>Stand-in only: the player's click, which toggles the button and makes its call.</summary>
        public void Click()
        {
            IsOn = !IsOn;
            Callback call = IsOn ? onTrue : onFalse;
            if (call != null)
                call();
        }
    }
}
