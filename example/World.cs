/*
 * The host's part, as the game, the mod loader and the engine play it: builds a small world with
 * the stand-ins, adds the plugin the way the loader does, and steps frames one second apart,
 * calling Update and OnGUI as the engine does. The example program and the tests share it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class World
{
    // Environments per biome, as name:weight; a trailing ! marks the Ashlands or Deep North override.
    static readonly Dictionary<Biome, string> Environments = new Dictionary<Biome, string>
    {
        { Biome.Meadows, "Clear:4 Rain:1 Misty:1 ThunderStorm:1" },
        { Biome.BlackForest, "DeepForest_Mist:3 Clear:2 Rain:1 ThunderStorm:1" },
        { Biome.Swamp, "SwampRain:4 Misty:1 ThunderStorm:1" },
        { Biome.Mountain, "Snow:3 SnowStorm:2 Twilight_Snow:1 Clear:1" },
        { Biome.Plains, "Heath_clear:4 Misty:1 Rain:1 ThunderStorm:1" },
        { Biome.Mistlands, "Mistlands_clear:3 Misty:2 Rain:1" },
        { Biome.AshLands, "Ashlands_ashrain:3 Ashlands_CinderRain:1 Ashrain:1!" },
        { Biome.DeepNorth, "Twilight_Snow:3 Clear:1 SnowStorm:1!" },
        { Biome.Ocean, "Clear:3 Rain:1 ThunderStorm:1 Misty:1" },
    };

    public readonly WeatherStarPlugin plugin;
    public readonly RectTransform map;

    public World(string biome = "Meadows", string environmentOverride = "")
    {
        Biome b = Enum.Parse<Biome>(biome);
        Screen.width = 1920; Screen.height = 1080;
        Time.time = 0f; Time.unscaledTime = 0f;
        InventoryGui.m_visible = Menu.m_visible = TextInput.m_visible = StoreGui.m_visible = Minimap.m_open = false;
        EnvMan.instance = new EnvMan { m_environmentDuration = 666, m_dayLengthSec = 1800, m_environmentOverride = environmentOverride };
        foreach (KeyValuePair<Biome, string> kv in Environments)
        {
            List<EnvEntry> list = new List<EnvEntry>();
            foreach (string item in kv.Value.Split(' '))
            {
                string[] nw = item.TrimEnd('!').Split(':');
                bool over = item.EndsWith("!");
                list.Add(new EnvEntry { m_env = new EnvSetup { m_name = nw[0] }, m_weight = float.Parse(nw[1]),
                    m_ashlandsOverride = over && kv.Key == Biome.AshLands, m_deepnorthOverride = over && kv.Key == Biome.DeepNorth });
            }
            EnvMan.instance.m_biomeEnvironments[kv.Key] = list;
        }
        // Day 12, a little before noon.
        ZNet.instance = new ZNet { m_time = 12 * 1800 + 800 };
        WorldGenerator.instance = new WorldGenerator { m_biome = b };
        Player.m_localPlayer = new GameObject().AddComponent<Player>();
        Player.m_localPlayer.transform.position = new Vector3(0f, 30f, b == Biome.AshLands ? -13000f : b == Biome.DeepNorth ? 13000f : 0f);
        // The small minimap, 260 pixels square, 20 pixels in from the top right corner.
        GameObject root = new GameObject();
        map = root.AddComponent<RectTransform>();
        map.screenRect = new Rect(1640f, 800f, 260f, 260f);
        Minimap.instance = new Minimap { m_smallRoot = root };
        plugin = new GameObject().AddComponent<WeatherStarPlugin>();
    }

    // One frame with the given keys pressed; then both clocks move on by a second.
    public void Frame(params KeyCode[] keys)
    {
        Input.keysDown.Clear();
        Input.keysDown.UnionWith(keys);
        GUI.drawn.Clear();
        plugin.SendMessage("Update");
        plugin.SendMessage("OnGUI");
        Time.time += 1f;
        Time.unscaledTime += 1f;
        ZNet.instance.m_time += 1.0;
    }

    // The last frame's labels, each once: a shadow copy comes just before its label.
    public List<string> Labels()
    {
        List<string> labels = new List<string>();
        for (int i = 0; i < GUI.drawn.Count; i++)
        {
            string text = GUI.drawn[i].text;
            if (text != null && (i + 1 == GUI.drawn.Count || GUI.drawn[i + 1].text != text)) labels.Add(text);
        }
        return labels;
    }
}
