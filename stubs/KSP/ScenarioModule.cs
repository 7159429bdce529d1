// Stand-in for the game's ScenarioModule: the base of a game-save scenario behaviour (the mod only tells its own modules apart from these).
using UnityEngine;

public class ScenarioModule : MonoBehaviour
{
}
