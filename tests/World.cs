using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The stand-in engine is one world per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's game with the plug-in loaded on its default settings.</summary>
internal static class World
{
    internal const string ConfigPath = "BepInEx/config/LivePOV.cfg";

    internal static Host Start(params string[] commands)
    {
        if (File.Exists(ConfigPath))
        {
            File.Delete(ConfigPath);
        }

        Host host = new Host(TextWriter.Null);
        foreach (string command in commands)
        {
            host.Run(command);
        }
        return host;
    }

    internal static Player PlayerNamed(string name) => PlayerHandler.instance.players.Single(player => player.name == name);

    internal static Text Label(RectTransform panel) => panel.Find("Name").GetComponent<Text>();

    internal static Color Lift(RectTransform panel) => panel.Find("BrightnessLift").GetComponent<Image>().color;
}
