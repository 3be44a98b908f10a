/*
 * One test for each job in the plugin's scope, through the plugin as the host joins it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test builds a fresh world with Plugin.Start, whose first argument is config text and whose
/// later ones are the biome and boss override that World takes; GUI.drawn, EnvMan.instance and Time
/// are static and shared, so assertions read what the last frame left.
/// </summary>
public class JobTests
{
    [Fact]
    public void LoadBindsTheConfigPicksTheFontAndLoadsEverySprite()
    {
        World w = Plugin.Start("[General]\nToggleKey = F9\n[Display]\nFontName = DejaVu Sans Mono\n");
        string log = Plugin.Log();
        Assert.Contains("WeatherStar font: DejaVu Sans Mono", log);
        Assert.Contains("WeatherStar sprites loaded: 31", log);
        // No warning line may appear: the font is found and no sprite fails.
        Assert.DoesNotContain("[Warning", log);
        // With ToggleKey set to F9, F7 at time 0 opens nothing and F9 at time 1 does.
        Assert.Empty(Plugin.At(w, 0, KeyCode.F7));
        Assert.Equal("CURRENT CONDITIONS", Plugin.At(w, 1, KeyCode.F9)[0]);

        // Neither that font nor a fallback is installed: the default stays.
        Plugin.Start("[Display]\nFontName = No Such Font\n");
        Assert.Contains("WeatherStar font: default", Plugin.Log());
    }

    [Fact]
    public void ToggleShowsThePagesInTurnUntilPressedAgain()
    {
        World w = Plugin.Start();
        // Nothing is drawn before the toggle key is pressed.
        Assert.Empty(Plugin.At(w, 0));
        List<string> page = Plugin.At(w, 1, KeyCode.F7);
        Assert.Equal("CURRENT CONDITIONS", page[0]);
        // The clock starts at 12 × 1800 + 800 = 22400 s with 1800-second days, so 22400 / 1800 =
        // 12.4 gives day 12; the time of day is only checked for its hh:mm shape.
        Assert.Matches("^DAY 12  ~\\d\\d:\\d\\d$", page[1]);
        // GetCurrentEnvironment reseeds Random with the period index, 22400 / 666 = 33, so calling
        // it here repeats the pick for this period instead of drawing a new one.
        Assert.Contains("WEATHER: " + EnvMan.instance.GetCurrentEnvironment().m_name.ToUpper(), page);
        Assert.Contains("AREA: MEADOWS", page);
        Assert.DoesNotContain("(TRANSITION OR EVENT)", page);

        // With the default slide time the second page is up by time 8 and the third by 16, counted
        // from the press at 0.
        page = Plugin.At(w, 8);
        Assert.Equal("LOCAL FORECAST", page[0]);
        // Six forecast rows in all, NOW: and IN lines counted together.
        Assert.Equal(6, page.Count(l => l.StartsWith("NOW: ") || l.StartsWith("IN ")));

        page = Plugin.At(w, 16);
        Assert.Equal("EXTENDED FORECAST", page[0]);
        // Skip(2) passes the heading and the next line; the rows then run from today through the
        // six days after day 12.
        Assert.Equal(new[] { "TODAY", "DAY 13", "DAY 14", "DAY 15", "DAY 16", "DAY 17", "DAY 18" },
            page.Skip(2).Where(l => l == "TODAY" || l.StartsWith("DAY ")));

        // A second press hides the panel.
        Assert.Empty(Plugin.At(w, 17, KeyCode.F7));
    }

    [Fact]
    public void BossWeatherShowsTheAlertWithTheFightAndFlash()
    {
        // The third argument sets EnvMan's override, so GetCurrentEnvironment returns GDKing
        // whatever the biome's weights.
        World w = Plugin.Start("", "Meadows", "GDKing");
        List<string> page = Plugin.At(w, 0, KeyCode.F7);
        Assert.Equal("BOSS WEATHER ALERT", page[0]);
        Assert.Contains("EVENT WEATHER: GDKING", page);
        Assert.Contains("THE ELDER", page);
        Assert.StartsWith("***  BOSS WEATHER ALERT: GDKING", page.Last());
        // Textures are matched by identity with the plugin's own, read by name through
        // Plugin.Field and Plugin.Sprite.
        Assert.Contains(GUI.drawn, d => d.texture == Plugin.Field<Texture2D>(w, "bossBgTex"));
        Assert.Contains(GUI.drawn, d => d.texture == Plugin.Sprite(w, "b_elder0"));
        // Only the flash covers the whole 1920 by 1080 screen, as the case without BossFlash below
        // checks.
        Assert.Contains(GUI.drawn, d => d.rect.width > 1919f && d.rect.height > 1079f);

        // Without BossFlash nothing covers the screen.
        w = Plugin.Start("[Boss]\nBossFlash = false\n", "Meadows", "GDKing");
        Plugin.At(w, 0, KeyCode.F7);
        Assert.DoesNotContain(GUI.drawn, d => d.rect.width > 1919f);
    }

    [Fact]
    public void AutoShowPopsThePanelUpForTheEventOnly()
    {
        // With AutoShowOnBossWeather the panel follows the override with no key: shown at time 1,
        // gone at 2 once the override is cleared.
        World w = Plugin.Start("[Boss]\nAutoShowOnBossWeather = true\n");
        Assert.Empty(Plugin.At(w, 0));
        EnvMan.instance.m_environmentOverride = "Eikthyr";
        Assert.Equal("BOSS WEATHER ALERT", Plugin.At(w, 1)[0]);
        EnvMan.instance.m_environmentOverride = "";
        Assert.Empty(Plugin.At(w, 2));

        // Opened by the player, it stays when the event ends.
        Plugin.At(w, 3, KeyCode.F7);
        EnvMan.instance.m_environmentOverride = "Eikthyr";
        Plugin.At(w, 4);
        EnvMan.instance.m_environmentOverride = "";
        // After the event, the first page is back to current conditions.
        Assert.Equal("CURRENT CONDITIONS", Plugin.At(w, 5)[0]);
    }

    [Fact]
    public void BoatSailsWithASerpentOnSomePassesUnlessTurnedOff()
    {
        World w = Plugin.Start();
        Plugin.At(w, 0, KeyCode.F7);
        Assert.Contains(GUI.drawn, d => d.texture == Plugin.Sprite(w, "boat"));
        Assert.Contains(GUI.drawn, d => d.texture == Plugin.Sprite(w, "wave"));
        Assert.Contains(GUI.drawn, d => d.texture == Plugin.Sprite(w, "serp_head"));
        // The second pass has no serpent.
        Plugin.At(w, 16);
        Assert.Contains(GUI.drawn, d => d.texture == Plugin.Sprite(w, "boat"));
        Assert.DoesNotContain(GUI.drawn, d => d.texture == Plugin.Sprite(w, "serp_head"));

        // Even under the GDKing override, with ShowBoat off neither the boss name nor the wave
        // sprite is drawn.
        w = Plugin.Start("[Display]\nShowBoat = false\n", "Meadows", "GDKing");
        Assert.DoesNotContain("THE ELDER", Plugin.At(w, 0, KeyCode.F7));
        Assert.DoesNotContain(GUI.drawn, d => d.texture == Plugin.Sprite(w, "wave"));
    }

    [Fact]
    public void CustomSpritesReplaceAndAnimateAndABadFileIsSkipped()
    {
        // Custom sprites are read from a WeatherStarSprites folder beside the plugin's assembly;
        // the finally block deletes it so later tests see only the built-in set.
        string dir = Path.Combine(Path.GetDirectoryName(typeof(WeatherStarPlugin).Assembly.Location), "WeatherStarSprites");
        Directory.CreateDirectory(dir);
        try
        {
            // A red picture 3 pixels wide and 2 high.
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR42mP4z8DwH4YZkDkAm34L9Q9fJiIAAAAASUVORK5CYII=");
            // The _f2 and _f3 files are further frames of sun, giving three files loaded but one
            // animated sprite.
            foreach (string name in new[] { "sun", "sun_f2", "sun_f3" }) File.WriteAllBytes(Path.Combine(dir, name + ".png"), png);
            // Text that is no PNG makes the stub's LoadImage throw; the log names that file and
            // the count of 3 leaves it out.
            File.WriteAllText(Path.Combine(dir, "broken.png"), "no picture");
            World w = Plugin.Start();
            string log = Plugin.Log();
            Assert.Contains("WeatherStar custom sprites loaded: 3 from", log);
            Assert.Contains("WeatherStar animated sprites: 1", log);
            Assert.Contains("WeatherStar custom sprite failed (" + Path.Combine(dir, "broken.png"), log);

            // The current weather's sun is drawn from the custom frames at their own size.
            Plugin.At(w, 0, KeyCode.F7);
            // Only the custom frames are 3 by 2, so a drawn texture of that size shows they
            // replaced the built-in sun.
            Assert.Contains(GUI.drawn, d => d.texture != null && d.texture.width == 3 && d.texture.height == 2);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void PanelDocksUnderTheMinimapFallsBackOrCentres()
    {
        // The map's right edge is at 1900 and its bottom 280 pixels from the top.
        World w = Plugin.Start();
        Plugin.At(w, 0, KeyCode.F7);
        Rect panel = GUI.drawn[0].rect;
        Assert.Equal(1900f, panel.xMax, 1);
        // y 290 sits 10 pixels under the map's bottom, and the width 390 is 1.5 times the map's
        // 260.
        Assert.Equal(290f, panel.y, 1);
        Assert.Equal(390f, panel.width, 1);

        // A map too narrow to be the minimap is not followed.
        w = Plugin.Start();
        w.map.screenRect = new Rect(1640f, 800f, 50f, 260f);
        Plugin.At(w, 0, KeyCode.F7);
        panel = GUI.drawn[0].rect;
        // The fallback margins scale with screen height: 0.039 × 1080 = 42.1 from the right gives
        // xMax 1877.9, and 0.233 × 1080 = 251.6 from the top.
        Assert.Equal(1920f - 0.039f * 1080f, panel.xMax, 1);
        Assert.Equal(0.233f * 1080f, panel.y, 1);

        w = Plugin.Start("[Display]\nPosition = TopCenter\n");
        Plugin.At(w, 0, KeyCode.F7);
        panel = GUI.drawn[0].rect;
        // TopCenter centres the panel on 1920 / 2 = 960 with width 640 × 0.75 = 480.
        Assert.Equal(960f, panel.x + panel.width / 2f, 1);
        Assert.Equal(640f * 0.75f, panel.width, 1);
    }

    [Fact]
    public void AnOpenGameScreenHidesThePanel()
    {
        World w = Plugin.Start();
        Plugin.At(w, 0, KeyCode.F7);
        Action<bool>[] screens = { v => InventoryGui.m_visible = v, v => Menu.m_visible = v, v => Minimap.m_open = v,
            v => TextInput.m_visible = v, v => StoreGui.m_visible = v };
        foreach (Action<bool> open in screens)
        {
            open(true);
            // Time.time is where the last frame left the clock, so each check runs at the current
            // time; any one of the five screens alone hides the panel and closing it brings the
            // panel back.
            Assert.Empty(Plugin.At(w, Time.time));
            open(false);
            Assert.NotEmpty(Plugin.At(w, Time.time));
        }
    }

    [Fact]
    public void ScanlinesAndSlideSecondsChangeTheLook()
    {
        World w = Plugin.Start();
        Plugin.At(w, 0, KeyCode.F7);
        // Scanlines are on by default, so the plugin's scanTex overlay is drawn.
        Assert.Contains(GUI.drawn, d => d.texture == Plugin.Field<Texture2D>(w, "scanTex"));

        w = Plugin.Start("[Display]\nScanlines = false\nSlideSeconds = 3\n");
        Plugin.At(w, 0, KeyCode.F7);
        Assert.DoesNotContain(GUI.drawn, d => d.texture == Plugin.Field<Texture2D>(w, "scanTex"));
        // With SlideSeconds 3 the pages turn at 3 and 6 instead of 8 and 16.
        Assert.Equal("CURRENT CONDITIONS", Plugin.At(w, 2)[0]);
        Assert.Equal("LOCAL FORECAST", Plugin.At(w, 3)[0]);
        Assert.Equal("EXTENDED FORECAST", Plugin.At(w, 6)[0]);
    }
}
