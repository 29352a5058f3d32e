// Stand-in for the host game's own classes, not the game: the players, their list, the main camera, the
// network view whose owner has the nickname, and the TextMeshPro text of its HUD. Only the members that
// LivePOV, its example and its tests call; the host sets the statics.
using System.Collections.Generic;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player localPlayer;

    public PlayerRefs refs = new PlayerRefs();

    public class PlayerRefs
    {
        public Transform headPos;

        public NetworkView view;

        public GameObject visor;
    }
}

public class NetworkView
{
    public NetworkPlayer Owner { get; set; }
}

public class NetworkPlayer
{
    public string NickName { get; set; }
}

public class PlayerHandler
{
    public static PlayerHandler instance;

    public List<Player> players = new List<Player>();
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
    }
}
