/*
 * Starts the plugin as the game would: builds the world for the biome named by the first argument
 * (Meadows when none is given), with the boss event's environment override as an optional second
 * argument, presses F7 in the first frame and runs 30 frames a second apart. Each time the page
 * heading changes, it prints that frame's labels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

World world = new World(args.Length > 0 ? args[0] : "Meadows", args.Length > 1 ? args[1] : "");
string heading = null;
for (int frame = 0; frame < 30; frame++)
{
    float at = Time.time;
    world.Frame(frame == 0 ? new[] { KeyCode.F7 } : new KeyCode[0]);
    List<string> labels = world.Labels();
    if (labels.Count == 0 || labels[0] == heading) continue;
    heading = labels[0];
    Console.WriteLine();
    Console.WriteLine("--- frame " + frame + ", " + at + " s ---");
    foreach (string label in labels) Console.WriteLine("  " + label);
}
