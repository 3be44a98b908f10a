/*
 * Stand-in for the game's classes (global namespace, as the plugin names them): the environments
 * and their weighted pick per period, the world's biomes, the network time, the local player, the
 * minimap and the screens that can be open. The host builds the world and sets every flag.
 */
using System.Collections.Generic;
using UnityEngine;

public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

public class BiomeSector
{
    public Biome Biome;
}

public class EnvSetup
{
    public string m_name;
}

public class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    // The biome the local player stands in, set by the host.
    public Biome m_biome;

    public BiomeSector GetBiomeSector(Vector3 point, bool flag) { return new BiomeSector { Biome = m_biome }; }

    public static bool IsAshlands(float x, float z) { return z < -12000f; }

    public static bool IsDeepnorth(float x, float z) { return z > 12000f; }
}

public class ZNet
{
    public static ZNet instance;

    public double m_time;

    public double GetTimeSeconds() { return m_time; }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class EnvMan
{
    public static EnvMan instance;

    public long m_environmentDuration;
    public long m_dayLengthSec;
    public Dictionary<Biome, List<EnvEntry>> m_biomeEnvironments = new Dictionary<Biome, List<EnvEntry>>();
    // The environment that a boss event forces, or empty.
    public string m_environmentOverride = "";

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        List<EnvEntry> list;
        return m_biomeEnvironments.TryGetValue(sector.Biome, out list) ? list : null;
    }

    EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry e in environments) total += e.m_weight;
        float pick = Random.Range(0f, total);
        foreach (EnvEntry e in environments)
        {
            pick -= e.m_weight;
            if (pick <= 0f) return e.m_env;
        }
        return environments[environments.Count - 1].m_env;
    }

    // The override's environment while one is set; else the weighted pick for the local player's
    // biome with Random seeded by the period index, then the Ashlands and Deep North entries.
    public EnvSetup GetCurrentEnvironment()
    {
        string o = GetEnvironmentOverride();
        if (o != "") return new EnvSetup { m_name = o };
        Vector3 p = Player.m_localPlayer.transform.position;
        List<EnvEntry> available = GetAvailableEnvironments(WorldGenerator.instance.GetBiomeSector(p, false));
        Random.InitState((int)(long)(ZNet.instance.GetTimeSeconds() / m_environmentDuration));
        EnvSetup env = SelectWeightedEnvironment(available);
        foreach (EnvEntry e in available)
        {
            if (e.m_ashlandsOverride && WorldGenerator.IsAshlands(p.x, p.z)) env = e.m_env;
            if (e.m_deepnorthOverride && WorldGenerator.IsDeepnorth(p.x, p.z)) env = e.m_env;
        }
        return env;
    }

    public int GetDay() { return (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec); }

    public string GetEnvironmentOverride() { return m_environmentOverride ?? ""; }
}

public class Minimap
{
    public static Minimap instance;
    public static bool m_open;

    public GameObject m_smallRoot;

    public static bool IsOpen() { return m_open; }
}

public class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}
