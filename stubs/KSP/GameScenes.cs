// Stand-in for the game's GameScenes enum: the scenes HighLogic.LoadScene switches between.
public enum GameScenes
{
    LOADING = 0,
    MAINMENU = 2,
    FLIGHT = 7
}
