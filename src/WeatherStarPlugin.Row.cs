/*
 * Nests a mutable holder of two public strings inside the plugin class.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

public partial class WeatherStarPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Private, so only plugin code uses it; both fields start null.
    /// </summary>
    private class Row
    {
        public string text;
        public string icon;
    }
}
