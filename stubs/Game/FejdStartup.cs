// Stand-in for the game's start scene controller (FejdStartup): the one in the scene, and its main
// menu, which is active while the player is on the main menu.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public GameObject m_mainMenu;

    public static FejdStartup instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
