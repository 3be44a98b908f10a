/*
 * Starts the plugin in the example's world with a config file that the test writes, captures what
 * the logger prints, and runs frames up to a given second. The stand-ins hold static state, so the
 * tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Plugin
{
    static StringWriter log;

    public static World Start(string config = "", string biome = "Meadows", string environmentOverride = "")
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "quasania.valheim.weatherstar.cfg"), config);
        log = new StringWriter();
        Console.SetOut(log);
        return new World(biome, environmentOverride);
    }

    public static string Log() { return log.ToString(); }

    // Runs frames until the engine's clock reaches second, that last one with the keys pressed,
    // and returns its labels.
    public static List<string> At(World w, float second, params KeyCode[] keys)
    {
        while (Time.time < second) w.Frame();
        w.Frame(keys);
        return w.Labels();
    }

    public static T Field<T>(World w, string name) { return Traverse.Create(w.plugin).Field(name).GetValue<T>(); }

    public static Texture2D Sprite(World w, string name) { return Field<Dictionary<string, Texture2D>>(w, "sprites")[name]; }
}
