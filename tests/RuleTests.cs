/*
 * The rules that the jobs rest on, as they show on the panel.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class RuleTests
{
    [Theory]
    [InlineData("ThunderStorm", "THUNDERSTORM", "T-STORM")]
    [InlineData("Twilight_Snow", "SNOW", "SNOW")]
    [InlineData("Mistlands_clear", "CLEAR", "CLEAR")]
    [InlineData("FreezingDrizzle", "FREEZING DRIZZLE", "FREEZING DRI")]
    public void NamesAreMadeFriendlyAndShortenedForTheOutlook(string raw, string friendly, string shortName)
    {
        World w = Plugin.Start();
        // Replaces the Meadows environment list with one entry, so every forecast reports that raw
        // name.
        EnvMan.instance.m_biomeEnvironments[Biome.Meadows] = new List<EnvEntry> { new EnvEntry { m_env = new EnvSetup { m_name = raw } } };
        Assert.Contains("WEATHER: " + friendly, Plugin.At(w, 0, KeyCode.F7));
        // At second 16 the outlook shows the short form, which the data shows cut to twelve
        // characters ("FREEZING DRI") or mapped specially ("T-STORM").
        Assert.Contains(shortName, Plugin.At(w, 16));
    }

    // The forecast rows' weather names on the Local Forecast page.
    static List<string> Rows(World w)
    {
        Plugin.At(w, 0, KeyCode.F7);
        // Keeps only forecast rows and takes the text after the last ": ", so "IN 26 MIN (~07:40):
        // RAIN" gives "RAIN"; the colon in the clock time has no following space and is skipped.
        return Plugin.At(w, 8).Where(l => l.StartsWith("NOW: ") || l.StartsWith("IN ")).Select(l => l.Substring(l.LastIndexOf(": ") + 2)).ToList();
    }

    [Fact]
    public void OverrideEntriesRuleTheFarSouthAndTheFarNorthOnly()
    {
        Assert.All(Rows(Plugin.Start("", "AshLands")), r => Assert.Equal("ASH RAIN", r));
        Assert.All(Rows(Plugin.Start("", "DeepNorth")), r => Assert.Equal("SNOWSTORM", r));

        World w = Plugin.Start("", "AshLands");
        // Moving the player to the origin at height 30 must make at least one row differ from ash
        // rain, so the override depends on the player's position.
        Player.m_localPlayer.transform.position = new Vector3(0f, 30f, 0f);
        Assert.Contains(Rows(w), r => r != "ASH RAIN");
    }

    [Fact]
    public void TickerNamesTheNextChangeOrSaysNoneIsExpected()
    {
        World w = Plugin.Start();
        Plugin.At(w, 0, KeyCode.F7);
        List<string> page = Plugin.At(w, 8);
        Assert.Contains("IN 26 MIN (~07:40): RAIN", page);
        Assert.StartsWith("WEATHER CHANGE EXPECTED: RAIN IN ABOUT 26 MINUTES", page.Last());

        w = Plugin.Start("", "AshLands");
        // The page is read at second 0, right after F7, without waiting for frames.
        Assert.StartsWith("NO WEATHER CHANGE EXPECTED SOON IN THE ASHLANDS", Plugin.At(w, 0, KeyCode.F7).Last());
    }

    [Fact]
    public void AnEventWeatherIsNotedAsATransition()
    {
        World w = Plugin.Start("", "Meadows", "Eikthyr");
        Plugin.At(w, 0, KeyCode.F7);
        // Reads the plugin's private currentLines field through Traverse rather than the rendered
        // labels.
        Assert.Contains("(Transition or event)", Plugin.Field<List<string>>(w, "currentLines"));
    }
}
