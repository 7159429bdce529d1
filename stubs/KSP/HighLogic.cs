// Stand-in for the game's HighLogic: the loaded scene, a kept MonoBehaviour (fetch) and the scene change.
using UnityEngine;
using KSP.UI.Screens;

public class HighLogic : MonoBehaviour
{
    static HighLogic fetchInstance;

    /// <summary>A MonoBehaviour that lives through scene changes (coroutines run on it).</summary>
    public static HighLogic fetch
    {
        get
        {
            if (fetchInstance == null)
            {
                var go = new GameObject("HighLogic");
                DontDestroyOnLoad(go);
                fetchInstance = go.AddComponent<HighLogic>();
            }
            return fetchInstance;
        }
    }

    public static GameScenes LoadedScene = GameScenes.LOADING;

    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;

    /// <summary>
    /// Changes scene at once: announces it, destroys every object not kept, then readies the toolbar
    /// (not in the main menu) and starts the new scene's addons.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        AssemblyLoader.StartInstantly();
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        StandInLoop.DestroySceneObjects();
        LoadedScene = scene;
        ApplicationLauncher.SceneLoaded(scene);
        switch (scene)
        {
            case GameScenes.MAINMENU:
                AddonLoader.StartAddons(KSPAddon.Startup.MainMenu);
                break;
            case GameScenes.FLIGHT:
                AddonLoader.StartAddons(KSPAddon.Startup.Flight);
                break;
            default:
                AddonLoader.StartAddons(KSPAddon.Startup.EveryScene);
                break;
        }
    }
}
