// Stand-in for the game's network session (ZNet): there is one while a world is played; it is the
// server when this instance hosts the world (m_isServer), and a client otherwise.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public bool m_isServer;

    public static ZNet instance { get; private set; }

    public bool IsServer() => m_isServer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
