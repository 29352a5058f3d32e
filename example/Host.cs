// The host's part and no more, on the stand-ins: loads Plugin as BepInEx does, builds a small game
// world as the game would, and runs frames from typed commands. The tests use the same world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LivePOV;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class Host
{
    /// <summary>The local player's own layer, which the game camera leaves out as in first person.</summary>
    public const int YouLayer = 8;
    public const float FrameSeconds = 1f / 60f;

    private readonly TextWriter _output;
    private readonly Transform _world;
    private readonly Transform _hud;
    private int _joins;

    public Host(TextWriter output)
    {
        _output = output;
        Engine.Reset();
        SceneManager.LoadScene("Surface");

        // As BepInEx: the plug-in is added to the loader's own object, kept across scene loads.
        GameObject loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<Plugin>();

        // As the game: its world, also kept across scene loads.
        _world = new GameObject("Game").transform;
        Object.DontDestroyOnLoad(_world);
        Camera = new GameObject("Main Camera", typeof(Camera), typeof(MainCamera)).GetComponent<Camera>();
        Camera.transform.SetParent(_world, false);
        Camera.cullingMask = ~(1 << YouLayer);
        Camera.clearFlags = CameraClearFlags.Depth;
        new GameObject("Ground", typeof(Renderer)).transform.SetParent(_world, false);

        PlayerHandler.instance = new PlayerHandler();
        You = AddPlayer("You", "You", Vector3.zero, 0f, YouLayer);
        Player.localPlayer = You;
        PlayerHandler.instance.players.Add(You);
        Camera.transform.SetPositionAndRotation(You.refs.headPos.position, You.refs.headPos.rotation);

        _hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)).transform;
        _hud.SetParent(_world, false);
        Hints = AddHints("ItemControls", new Vector2(1f, 0f), new Vector2(-40f, 40f), "[LMB] Use", "[RMB] Zoom", "[Q] Drop");
        Health = AddHints("Health", Vector2.zero, new Vector2(40f, 40f), "Health 100");
    }

    public Plugin Plugin { get; }

    public Camera Camera { get; }

    public Player You { get; }

    public RectTransform Hints { get; }

    public RectTransform Health { get; }

    public Canvas Overlay => Object.FindObjectsOfType<Canvas>().FirstOrDefault(canvas => canvas.name == "LivePOV_Canvas");

    /// <summary>The overlay's panels in their order.</summary>
    public List<RectTransform> Panels()
    {
        Transform feeds = Overlay?.transform.Find("Feeds");
        return Enumerable.Range(0, feeds?.childCount ?? 0).Select(i => (RectTransform)feeds.GetChild(i)).ToList();
    }

    public static RenderTexture TextureOf(RectTransform panel) => (RenderTexture)panel.Find("View").GetComponent<RawImage>().texture;

    /// <summary>
    /// A player with a head, a body renderer (CharacterModel/BodyRenderer for the local player, which
    /// also has a visor) and a nickname, all on one layer.
    /// </summary>
    public Player AddPlayer(string name, string nickName, Vector3 place, float yaw, int layer)
    {
        Transform root = Part(_world, name, place, layer);
        root.localRotation = Quaternion.Euler(0f, yaw, 0f);
        Player player = root.gameObject.AddComponent<Player>();
        player.refs.headPos = Part(root, "Head", new Vector3(0f, 1.6f, 0f), layer);
        player.refs.view = new NetworkView { Owner = new NetworkPlayer { NickName = nickName } };
        if (layer == YouLayer)
        {
            Part(Part(root, "CharacterModel", Vector3.zero, layer), "BodyRenderer", Vector3.zero, layer).gameObject.AddComponent<Renderer>().enabled = false;
            player.refs.visor = Part(player.refs.headPos, "Visor", Vector3.zero, layer).gameObject;
            player.refs.visor.AddComponent<Renderer>();
        }
        else
        {
            Part(root, name + "Body", Vector3.zero, layer).gameObject.AddComponent<Renderer>();
        }
        return player;
    }

    private static Transform Part(Transform parent, string name, Vector3 place, int layer)
    {
        Transform part = new GameObject(name).transform;
        part.SetParent(parent, false);
        part.localPosition = place;
        part.gameObject.layer = layer;
        return part;
    }

    /// <summary>A HUD container at a screen corner holding one TextMeshPro line for each text.</summary>
    public RectTransform AddHints(string name, Vector2 corner, Vector2 offset, params string[] texts)
    {
        RectTransform box = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        box.SetParent(_hud, false);
        box.anchorMin = box.anchorMax = box.pivot = corner;
        box.anchoredPosition = offset;
        box.sizeDelta = new Vector2(280f, 40f * texts.Length);
        for (int i = 0; i < texts.Length; i++)
        {
            GameObject line = new GameObject("Line" + i, typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform rect = (RectTransform)line.transform;
            rect.SetParent(box, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, 40f);
            rect.anchoredPosition = new Vector2(0f, -40f * i);
            line.GetComponent<TextMeshProUGUI>().text = texts[i];
        }
        return box;
    }

    /// <summary>Runs frames of 1/60 s; the keys are down in the first.</summary>
    public void Wait(float seconds, params KeyCode[] keysDown)
    {
        for (int frame = 0; frame < Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); frame++)
        {
            Engine.Step(FrameSeconds, frame == 0 ? keysDown : new KeyCode[0]);
        }
    }

    /// <summary>Runs one command; a line it cannot read is answered with one line saying so.</summary>
    public void Run(string line)
    {
        string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.Length == 0 ? "" : words[0])
            {
                case "":
                    return;
                case "join" when words.Length == 2:
                    _joins++;
                    string name = words[1] == "-" ? "Guest" + _joins : words[1];
                    PlayerHandler.instance.players.Add(AddPlayer(name, words[1] == "-" ? null : name, new Vector3(3f * _joins, 0f, 6f), 90f * _joins, 0));
                    _output.WriteLine(name + " joined");
                    return;
                case "leave" when words.Length == 2:
                    Player leaving = PlayerHandler.instance.players.First(player => player.name == words[1]);
                    PlayerHandler.instance.players.Remove(leaving);
                    Object.Destroy(leaving.gameObject);
                    return;
                case "key" when words.Length == 2:
                    Wait(FrameSeconds, (KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    return;
                case "scene" when words.Length == 2:
                    SceneManager.LoadScene(words[1]);
                    return;
                case "set" when words.Length == 3:
                    Plugin.Config.Entries.First(entry => entry.Key.Equals(words[1], StringComparison.OrdinalIgnoreCase)).SetSerializedValue(words[2]);
                    return;
                case "wait" when words.Length == 2:
                    Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
                    return;
                case "show" when words.Length == 1:
                    Show();
                    return;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException || ex is OverflowException)
        {
        }
        _output.WriteLine("cannot read: " + line.Trim());
    }

    /// <summary>What the overlay shows, read from its canvas, then where the hint container is.</summary>
    public void Show()
    {
        _output.WriteLine("overlay: " + (Overlay != null && Overlay.enabled ? "on" : "off") + ", scene " + SceneManager.GetActiveScene().name);
        foreach (RectTransform panel in Panels())
        {
            Text label = panel.Find("Name").GetComponent<Text>();
            Color lift = panel.Find("BrightnessLift").GetComponent<Image>().color;
            RenderTexture texture = TextureOf(panel);
            _output.WriteLine("panel " + (label.enabled ? "\"" + label.text + "\"" : "(label hidden)")
                + " at " + panel.anchoredPosition + " size " + panel.sizeDelta + " anchors " + panel.anchorMin + "-" + panel.anchorMax
                + string.Format(CultureInfo.InvariantCulture, ", lift {0} {1:F2}", lift.r > 0.5f ? "white" : "black", lift.a)
                + ", texture " + texture.width + "x" + texture.height + ", " + texture.RenderCount + " renders"
                + ", last from " + texture.LastViewPosition + " drawing " + string.Join(" ", texture.LastDrawn));
        }
        ShowHints();
    }

    private void ShowHints() => _output.WriteLine("hints: under " + Hints.parent.name + ", anchors " + Hints.anchorMin + "-" + Hints.anchorMax + ", at " + Hints.anchoredPosition);

    /// <summary>Destroys the plug-in's objects as the game does when it closes.</summary>
    public void Quit()
    {
        List<RenderTexture> textures = Panels().Select(TextureOf).ToList();
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Assembly == typeof(Plugin).Assembly))
        {
            Object.Destroy(behaviour.gameObject);
        }
        ShowHints();
        _output.WriteLine("textures released: " + textures.Count(texture => texture == null && !texture.IsCreated()) + " of " + textures.Count);
    }
}
