/*
 * Draws a retro forecast panel with Unity IMGUI. Awake binds the settings, builds flat and
 * gradient textures, picks an installed monospace font, and loads the embedded sprites, then
 * folder PNGs, then groups numbered frames into animation sets. Update toggles visibility on a
 * key. Once a second it checks for an environment override and, while the panel shows, rebuilds
 * the forecast. RefreshForecast reads EnvMan's period and day lengths by reflection, and
 * PredictWeather reseeds Unity's Random per period to repeat the game's weighted pick. The results
 * go into shared lists, arrays and strings that the drawing helpers read, and those helpers
 * animate icons from Time.time and shrink text to fit.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// Valheim WeatherStar: a retro TV-style weather forecast panel.
// It predicts your local forecast by asking the game the same way EnvMan itself does.
[BepInPlugin("quasania.valheim.weatherstar", "Valheim WeatherStar", "0.9.1")]
public partial class WeatherStarPlugin : BaseUnityPlugin
{
    ConfigEntry<KeyCode> toggleKey;
    ConfigEntry<float> scale;
    ConfigEntry<string> position;
    ConfigEntry<bool> followUi;

    /// <summary>
    /// Calls a parameterless static method by name through Harmony's Traverse and returns its bool
    /// result; a missing method or any exception during the call gives false instead of
    /// propagating.
    /// </summary>
    static bool StaticBool(Type type, string method)
    {
        try
        {
            Traverse t = Traverse.Create(type).Method(method);
            return t.MethodExists() && t.GetValue<bool>();
        }
        catch { return false; }
    }

    // Cached copy of the vanilla minimap's rectangle, in screen pixels with a
    // bottom-left origin.
    private bool mapRectOk;
    private Rect mapRect;
    private float nextMapRead;

    /// <summary>
    /// Clears mapRectOk first so that every early return leaves the cached rect marked unusable;
    /// only a read that passes every check sets it back. The small map root is a private field
    /// reached by reflection, and a missing or inactive root counts as a failed read.
    /// </summary>
    private void ReadMapRect()
    {
        mapRectOk = false;
        try
        {
            if (Minimap.instance == null) return;
            GameObject root = Traverse.Create(Minimap.instance).Field("m_smallRoot")
                .GetValue<GameObject>();
            if (root == null || !root.activeInHierarchy) return;
            RectTransform rt = root.GetComponent<RectTransform>();
            if (rt == null) return;
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c); // bl, tl, tr, br
            // Corners 0 and 2 are opposite, so their difference gives width and height; on a
            // 1920-wide screen a usable width lies between 96 and 768 pixels and the right edge
            // may sit at most at 1922.
            float w = c[2].x - c[0].x, h = c[2].y - c[0].y;
            // Sanity-check so we never move on a bad read (e.g. the big map being open,
            // or some other UI occupying that corner).
            bool ok = w > Screen.width * 0.05f && w < Screen.width * 0.4f && h > 20f
                   && c[2].x <= Screen.width + 2f;
            // The diagnostic line is written only on the first read, usable or not, and the
            // exception path shares the same flag, so a session logs at most one minimap message.
            if (!mapLogged)
            {
                mapLogged = true;
                Logger.LogInfo("WeatherStar minimap rect: x=" + c[0].x + " y=" + c[0].y
                    + " w=" + w + " h=" + h + " screen=" + Screen.width + "x" + Screen.height
                    + " usable=" + ok);
            }
            if (!ok) return;
            mapRect = new Rect(c[0].x, c[0].y, w, h);
            mapRectOk = true;
        }
        catch (Exception e)
        {
            if (!mapLogged) { mapLogged = true; Logger.LogWarning("WeatherStar could not read the minimap: " + e.Message); }
        }
    }

    bool mapLogged;
    ConfigEntry<bool> scanlines;
    ConfigEntry<float> slideSeconds;
    ConfigEntry<bool> autoShow;
    ConfigEntry<bool> bossFlash;
    ConfigEntry<bool> showBoat;

    void Awake()
    {
        toggleKey = Config.Bind("General", "ToggleKey", KeyCode.F7, "Show/hide the forecast");
        scale = Config.Bind("Display", "Scale", 1.0f, "Size of the panel (1 = 640x480)");
        position = Config.Bind("Display", "Position", "UnderMap",
            "UnderMap (below the minimap, top right) or TopCenter");
        followUi = Config.Bind("Display", "FollowGameUI", true,
            "Resize with the game's GUI scale setting and the screen resolution");
        scanlines = Config.Bind("Display", "Scanlines", true, "Draw CRT-style scanlines");
        slideSeconds = Config.Bind("Display", "SlideSeconds", 8f, "Seconds per slide");
        showBoat = Config.Bind("Display", "ShowBoat", true, "Sail a longship along the bottom ticker");
        autoShow = Config.Bind("Boss", "AutoShowOnBossWeather", false,
            "Pop the panel up by itself when boss weather starts (off by default)");
        bossFlash = Config.Bind("Boss", "BossFlash", true,
            "Red screen pulse and panel shake when boss weather starts");
        ConfigEntry<string> fontName = Config.Bind("Display", "FontName", "Lucida Console",
            "Font to use. Falls back to Consolas, Courier New, then the default.");

        // These textures are made once and live for the plugin's lifetime; the draw code shares
        // them rather than making new ones per frame.
        bgTex = MakeGradient(new Color(0.05f, 0.10f, 0.45f), new Color(0.20f, 0.35f, 0.80f));
        bossBgTex = MakeGradient(new Color(0.35f, 0.02f, 0.02f), new Color(0.65f, 0.10f, 0.08f));
        headerTex = Solid(new Color(0.03f, 0.05f, 0.30f));
        // The bar shares the header's texture object instead of getting its own.
        barTex = headerTex;
        bossHeaderTex = Solid(new Color(0.25f, 0f, 0f));
        scanTex = Solid(new Color(0f, 0f, 0f, 0.18f));
        alertTex = Solid(new Color(1f, 0.25f, 0.10f));
        starFont = null;
        // The configured name is tried first, then the fixed fallbacks in order; only an exact
        // match in the OS font list is used, and if none matches starFont stays null.
        string[] prefer = { fontName.Value, "Lucida Console", "Consolas", "Courier New" };
        List<string> installed = new List<string>(Font.GetOSInstalledFontNames());
        foreach (string name in prefer)
        {
            if (installed.Contains(name))
            {
                starFont = Font.CreateDynamicFontFromOSFont(name, 24);
                break;
            }
        }
        Logger.LogInfo("WeatherStar font: " + (starFont != null ? starFont.name : "default"));

        // Order matters: embedded sprites first, then folder PNGs overwrite same-named keys and
        // may drop embedded frames, and only then are frame sets built from what remains.
        LoadSprites();
        LoadSpriteOverrides();
        BuildFrameSets();
        Logger.LogInfo("WeatherStar sprites loaded: " + sprites.Count);
    }

    Texture2D bgTex, headerTex, barTex, scanTex, bossBgTex, bossHeaderTex, alertTex;
    Font starFont;
    GUIStyle textStyle, titleStyle, rightStyle, tickerStyle, smallStyle, labelStyle;

    /// <summary>
    /// A 1-wide, 64-row texture that is stretched over a rect to give a vertical blend; row y gets
    /// Lerp at y/63, so row 0 is exactly the first colour and row 63 exactly the second.
    /// </summary>
    Texture2D MakeGradient(Color top, Color bottom)
    {
        Texture2D t = new Texture2D(1, 64);
        for (int y = 0; y < 64; y++) t.SetPixel(0, y, Color.Lerp(top, bottom, y / 63f));
        t.Apply();
        return t;
    }

    /// <summary>
    /// A 1x1 texture that fills any rect it is stretched over; its alpha is kept, so scanTex draws
    /// as 18 percent black.
    /// </summary>
    Texture2D Solid(Color c)
    {
        Texture2D t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    // Deflate-compressed RGBA pixel data, in base 64: name|width|height|data.
    // Each sprite here is a blank, transparent 32x32 placeholder.
    static readonly string[] SpriteData =
    {
        "sun|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "moon|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "cloud|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "rain|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "snow|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "ash|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "thunder|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "fog|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "boat|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "wave|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "serp_body|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "serp_head|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "hero0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "hero1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "spark|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "boss0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "boss1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_eikthyr0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "b_eikthyr1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_elder0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_elder1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "b_bonemass0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_bonemass1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_moder0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "b_moder1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_yagluth0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_yagluth1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "b_queen0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_queen1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=", "b_fader0|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
        "b_fader1|32|32|7cEBDQAAAMKg909tDwcUAAAA8G4=",
    };

    /// <summary>
    /// Returns the still texture unless the name has a set of two or more frames. Otherwise it
    /// indexes by time: at FrameRate 3 with 4 frames and Time.time 2.5, (int)7.5 = 7, 7 % 4 = 3,
    /// the fourth frame. A null frameRate, before it is bound, also gives the still texture.
    /// </summary>
    Texture2D PickFrame(string name, Texture2D t)
    {
        List<Texture2D> set;
        if (name == null || frameRate == null || !frameSets.TryGetValue(name, out set) || set.Count < 2)
            return t;
        return set[(int)(Time.time * frameRate.Value) % set.Count];
    }


    // A picture at whatever size we ask for, with a soft shadow under it.
    // Sprites with extra frames cycle them; the built-in ones get their own animation.
    void DrawIcon(string name, float x, float y, float size)
    {
        Texture2D t;
        if (name == null || !sprites.TryGetValue(name, out t)) return;
        // Folder-animated sprites get a shadow copy 3 pixels down and right, then the current
        // frame; every other sprite goes through DrawAnimIcon twice, shadow pass first, so the lit
        // copy lands on top.
        if (frameSets.ContainsKey(name))
        {
            Texture2D f = PickFrame(name, t);
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(x + 3f, y + 3f, size, size), f);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(x, y, size, size), f);
        }
        else
        {
            DrawAnimIcon(name, t, x + 3f, y + 3f, size, true);
            DrawAnimIcon(name, t, x, y, size, false);
            GUI.color = Color.white;
        }
    }

    // Draw the part of a 32-row sprite between two rows into dst.
    // Rows count down from the top.
    void Part(Texture2D t, Rect dst, int r0, int r1)
    {
        // Texture coordinates start at the bottom, so row r maps to v = 1 - r/32; rows 0 to 21
        // give y0 = 1 and y1 = 0.34375, a source strip 0.65625 tall that covers the top 21 rows.
        float y0 = 1f - r0 / 32f, y1 = 1f - r1 / 32f;
        GUI.DrawTextureWithTexCoords(dst, t, new Rect(0f, y1, 1f, y0 - y1));
    }

    // One slice of something that scrolls past: a layer of rain, a bank of fog.
    // sideways pans across instead of up and down.
    void DrawScrollPart(Texture2D t, float x, float y, float size, int r,
        float speed, float sway, bool sideways)
    {
        // ps is the on-screen size of one sprite pixel, and top is the height of rows r to 32; the
        // group clips to that strip so two tiled copies loop without a seam. With size 64 and r
        // 21, ps is 2 and the strip is 22 pixels tall, starting 42 below y.
        float ps = size / 32f;
        float top = (32 - r) * ps;
        GUI.BeginGroup(new Rect(x, y + r * ps, size, top));
        if (sideways)
        {
            // The offset wraps at the full width and the second copy sits one width to the right,
            // so whatever the first copy uncovers the second fills.
            float off = Time.time * speed * ps % size;
            Part(t, new Rect(-off, 0f, size, top), r, 32);
            Part(t, new Rect(size - off, 0f, size, top), r, 32);
        }
        else
        {
            // The offset wraps at the strip height and the second copy sits one strip above; sway
            // moves both copies by the same sine, so at sway 1.2 and ps 2 they swing up to 2.4
            // pixels either way.
            float off = Time.time * speed * ps % top;
            float s = Mathf.Sin(Time.time * 1.5f) * sway * ps;
            Part(t, new Rect(s, off, size, top), r, 32);
            Part(t, new Rect(s, off - top, size, top), r, 32);
        }
        GUI.EndGroup();
    }

    // The built-in weather icons, each with its own small animation.
    void DrawAnimIcon(string name, Texture2D t, float x, float y, float size, bool shadow)
    {
        // Every branch moves things in sprite-pixel units, so the motion scales with icon size.
        // The shadow pass uses translucent black and skips sparkles, glow and alpha pulses.
        // GUI.color is reset to white at the end for the caller.
        float ps = size / 32f;
        float now = Time.time;
        Color baseC = shadow ? new Color(0f, 0f, 0f, 0.45f) : Color.white;
        GUI.color = baseC;

        if (name == "sun")
        {
            GUI.DrawTexture(new Rect(x, y, size, size), t);
        }
        else if (name == "moon")
        {
            // The moon bobs by up to 0.8 sprite pixels; the sparkles below use the same moy so
            // they move with it.
            float moy = y + Mathf.Sin(now * 1.2f) * 0.8f * ps;
            GUI.DrawTexture(new Rect(x, moy, size, size), t);
            if (!shadow)
            {
                // Five fixed sprite-pixel positions; each point's phase is shifted by 1.7 radians
                // so they don't pulse together.
                float[] px = { 25, 29, 6, 20, 3 }, py = { 5, 16, 28, 27, 9 };
                for (int i = 0; i < px.Length; i++)
                {
                    // Before clamping the value swings from -0.4 to 1.0, so each point is fully
                    // hidden for part of its cycle, and above 0.8 it gains four neighbouring
                    // pixels in a plus shape.
                    float a = Mathf.Clamp01(Mathf.Sin(now * 2.2f + i * 1.7f) * 0.7f + 0.3f);
                    GUI.color = new Color(1f, 1f, 0.85f, a);
                    GUI.DrawTexture(new Rect(x + px[i] * ps, moy + py[i] * ps, ps, ps), Texture2D.whiteTexture);
                    if (a > 0.8f)
                    {
                        GUI.DrawTexture(new Rect(x + (px[i] - 1) * ps, moy + py[i] * ps, ps, ps), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(x + (px[i] + 1) * ps, moy + py[i] * ps, ps, ps), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(x + px[i] * ps, moy + (py[i] - 1) * ps, ps, ps), Texture2D.whiteTexture);
                        GUI.DrawTexture(new Rect(x + px[i] * ps, moy + (py[i] + 1) * ps, ps, ps), Texture2D.whiteTexture);
                    }
                }
            }
        }
        else if (name == "cloud")
        {
            float dx = Mathf.Sin(now * 0.8f) * 1.8f * ps, dy = Mathf.Sin(now * 1.3f) * 0.5f * ps;
            GUI.DrawTexture(new Rect(x + dx, y + dy, size, size), t);
        }
        else if (name == "fog")
        {
            float drift = Mathf.Sin(now * 0.7f) * 1.2f * ps;
            // The top 20 rows drift side to side as one piece, while rows 20 to 32 pan sideways at
            // 3 sprite pixels per second; on the lit pass their alpha pulses between 0.5 and 1.
            Part(t, new Rect(x + drift, y, size, 20 * ps), 0, 20);
            if (!shadow) GUI.color = new Color(1f, 1f, 1f, 0.75f + Mathf.Sin(now * 1.4f) * 0.25f);
            DrawScrollPart(t, x, y, size, 20, 3.0f, 0f, true);
        }
        else if (name == "rain" || name == "snow" || name == "ash")
        {
            // The top 21 rows bob as the cloud and rows 21 to 32 scroll downward; rain falls
            // straight at 16 sprite pixels per second, while snow at 5 and ash at 3 sway.
            float bob = Mathf.Sin(now * 1.6f) * 0.5f * ps;
            Part(t, new Rect(x, y + bob, size, 21 * ps), 0, 21); // the cloud
            float speed = name == "rain" ? 16f : name == "snow" ? 5f : 3f;
            float sway = name == "rain" ? 0f : 1.2f;
            DrawScrollPart(t, x, y, size, 21, speed, sway, false);
        }
        else if (name == "thunder")
        {
            // One cycle lasts 3.4 seconds, lit from 0 to 0.09 and again from 0.20 to 0.26, about
            // 0.15 seconds of flash in total.
            float ph = now % 3.4f;
            // Two flashes a cycle, a quick one and a slightly later repeat.
            bool flash = ph < 0.09f || (ph > 0.20f && ph < 0.26f);
            if (flash && !shadow)
            {
                GUI.color = new Color(1f, 1f, 0.55f, 0.40f);
                // The glow is a copy at 120 percent size centred on the icon; at size 64 it is
                // 76.8 wide and starts 6.4 pixels up and to the left.
                float g = size * 1.2f;
                GUI.DrawTexture(new Rect(x - (g - size) / 2f, y - (g - size) / 2f, g, g), t);
                GUI.color = baseC;
            }
            // Split at row 16: the upper half is the still cloud, the lower half the bolt, drawn
            // at full alpha during a flash and between 0.6 and 0.8 otherwise.
            Part(t, new Rect(x, y, size, 16 * ps), 0, 16); // cloud stays
            if (!shadow) GUI.color = new Color(1f, 1f, 1f, flash ? 1f : 0.7f + Mathf.Sin(now * 3f) * 0.1f);
            float bx = flash ? Mathf.Sin(now * 90f) * 0.8f * ps : 0f; // jitters while flashing
            Part(t, new Rect(x + bx, y + 16 * ps, size, 16 * ps), 16, 32);
        }
        else
        {
            // Any name without its own animation is drawn still.
            GUI.DrawTexture(new Rect(x, y, size, size), t);
        }
        GUI.color = Color.white;
    }

    // Frames per second for sprites with extra frames.
    ConfigEntry<float> frameRate;

    // Custom PNG sprites from a folder next to the plugin replace or add to the
    // built-in ones. Extra frames are named name_f2.png, name_f3.png and so on.
    void LoadSpriteOverrides()
    {
        // FrameRate is bound first, so it exists even when the folder is missing and PickFrame can
        // animate. Each PNG's key is its file name without extension, and a matching key replaces
        // the embedded sprite. Image loading is reached by reflection, so a missing module only
        // skips custom sprites.
        try
        {
            frameRate = Config.Bind("Animation", "FrameRate", 3f,
                "Frames per second for sprites you drew with extra frames (name_f2.png, name_f3.png ...)");

            // Picks up pictures dropped into the WeatherStarSprites folder next to the
            // plugin. Needs Unity's image loader; if it's not there custom sprites are skipped.
            string dir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "WeatherStarSprites");
            if (!System.IO.Directory.Exists(dir))
            {
                Logger.LogInfo("WeatherStar: no custom sprite folder (to use one, create " + dir + ")");
                return;
            }
            Type imgConv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (imgConv == null)
            {
                Logger.LogWarning("WeatherStar: image loading is not available, custom sprites skipped");
                return;
            }
            // LoadImage replaces the 2x2 placeholder's contents and size with the decoded PNG.
            var loadImage = imgConv.GetMethod("LoadImage",
                new Type[] { typeof(Texture2D), typeof(byte[]) });

            int added = 0;
            var customKeys = new List<string>();
            foreach (string file in System.IO.Directory.GetFiles(dir, "*.png"))
            {
                // Each file has its own try, so a bad file is logged and skipped while the rest
                // still load.
                try
                {
                    string key = System.IO.Path.GetFileNameWithoutExtension(file);
                    Texture2D t2 = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    loadImage.Invoke(null, new object[] { t2, System.IO.File.ReadAllBytes(file) });
                    // Point filtering keeps hard pixel edges when scaled up; Clamp stops edge
                    // pixels from wrapping around to the opposite side.
                    t2.filterMode = FilterMode.Point;
                    t2.wrapMode = TextureWrapMode.Clamp;
                    t2.Apply();
                    sprites[key] = t2;
                    customKeys.Add(key);
                    added++;
                }
                catch (Exception e) { Logger.LogWarning("WeatherStar custom sprite failed (" + file + "): " + e.Message); }
            }
            // Drop the built-in extra frames of a sprite that was replaced without frames of its own.
            foreach (string k in new List<string>(sprites.Keys))
            {
                string b; int n;
                if (!SplitFrame(k, out b, out n)) continue;
                // With a custom rain.png and no rain_fN.png files, embedded frames such as rain_f2
                // are removed so the new picture isn't mixed with old frames. If any rain_fN.png
                // is supplied, embedded frames with other numbers stay.
                if (customKeys.Contains(b) && !customKeys.Contains(k) && !HasOverriddenFrames(b, customKeys))
                    sprites.Remove(k);
            }
            Logger.LogInfo("WeatherStar custom sprites loaded: " + added + " from " + dir);
        }
        catch (Exception e) { Logger.LogWarning("WeatherStar custom sprites: " + e.Message); }
    }

    // "clear_f3" -> "clear", 3. Frame 1 is the bare name.
    bool SplitFrame(string name, out string baseName, out int num)
    {
        // Splits at the last "_f". It returns false for no suffix, a suffix at index 0 ("_f3"), a
        // non-number tail, or a number below 2 ("rain_f1"); in each such case baseName stays the
        // whole name.
        baseName = name; num = 1;
        int i = name.LastIndexOf("_f");
        if (i <= 0) return false;
        if (!int.TryParse(name.Substring(i + 2), out num) || num < 2) return false;
        baseName = name.Substring(0, i);
        return true;
    }

    /// <summary>
    /// True if any key in the list is a numbered frame (2 or higher) of baseName.
    /// </summary>
    bool HasOverriddenFrames(string baseName, List<string> overridden)
    {
        foreach (string k in overridden)
        {
            string b; int n;
            if (SplitFrame(k, out b, out n) && b == baseName) return true;
        }
        return false;
    }

    void BuildFrameSets()
    {
        // Clearing first means a rebuild starts from the current sprites instead of adding to old
        // sets.
        frameSets.Clear();
        // SortedList orders frames by number, so gaps are fine: rain, rain_f2 and rain_f5 give
        // [rain, f2, f5]. A base with no numbered frames gets no set and is left to DrawAnimIcon's
        // built-in animation.
        var groups = new Dictionary<string, SortedList<int, Texture2D>>();
        foreach (KeyValuePair<string, Texture2D> kv in sprites)
        {
            string baseName; int num;
            if (!SplitFrame(kv.Key, out baseName, out num)) continue;
            if (!sprites.ContainsKey(baseName)) continue; // frame with no base sprite
            if (!groups.ContainsKey(baseName)) groups[baseName] = new SortedList<int, Texture2D>();
            groups[baseName][num] = kv.Value;
        }
        foreach (KeyValuePair<string, SortedList<int, Texture2D>> g in groups)
        {
            var list = new List<Texture2D>();
            list.Add(sprites[g.Key]);
            foreach (KeyValuePair<int, Texture2D> fr in g.Value) list.Add(fr.Value);
            frameSets[g.Key] = list;
        }
        Logger.LogInfo("WeatherStar animated sprites: " + frameSets.Count);
    }

    /// <summary>
    /// Each entry splits on '|' into name, width and height, then base64 data that is inflated to
    /// raw RGBA32 bytes and must hold at least width*height*4 bytes. A failing entry is logged and
    /// skipped, and a later entry with the same name replaces an earlier one.
    /// </summary>
    void LoadSprites()
    {
        foreach (string blob in SpriteData)
        {
            try
            {
                string[] parts = blob.Split('|');
                int w = int.Parse(parts[1]), h = int.Parse(parts[2]);
                byte[] raw = Inflate(Convert.FromBase64String(parts[3]));
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.LoadRawTextureData(raw);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                t.Apply();
                sprites[parts[0]] = t;
            }
            catch (Exception e) { Logger.LogWarning("WeatherStar sprite failed to load: " + e.Message); }
        }
    }

    /// <summary>
    /// DeflateStream reads raw deflate data with no zlib header; the whole output is buffered in
    /// memory and returned as one array.
    /// </summary>
    static byte[] Inflate(byte[] data)
    {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
        using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
        using (System.IO.MemoryStream outMs = new System.IO.MemoryStream())
        {
            ds.CopyTo(outMs);
            return outMs.ToArray();
        }
    }

    // Picks the icon for an environment name.
    string SpriteFor(string envName, bool night)
    {
        // The first match wins, so "Snowstorm" gives snow because snow is tested before storm, and
        // "Ashrain" gives ash before rain. A null name becomes empty and falls through to cloud.
        string n = (envName ?? "").ToLower();
        if (n.Contains("ash") || n.Contains("cinder") || n.Contains("meteor")) return "ash";
        if (n.Contains("snow") || n.Contains("blizzard")) return "snow";
        if (n.Contains("thunder") || n.Contains("storm")) return "thunder";
        if (n.Contains("rain")) return "rain";
        if (n.Contains("clear")) return night ? "moon" : "sun";
        if (n.Contains("mist") || n.Contains("fog")) return "fog";
        return "cloud";
    }

    bool IsNight(double sec, long dayLength)
    {
        // The position within the day is a fraction from 0 to 1; the first and last quarters are
        // night. With dayLength 1800 and sec 3700, 100/1800 = 0.056, so it is night. A dayLength
        // of 0 makes the fraction NaN, both tests fail and it reports day.
        double frac = (sec % dayLength) / dayLength;
        return frac < 0.25 || frac > 0.75;
    }

    // "ThunderStorm" -> "Thunderstorm", "Mistlands_clear" -> "Clear".
    string Friendly(string raw)
    {
        // Underscores become spaces, and a space goes before any capital that follows a lowercase
        // letter. The result is trimmed, a few joined names are fixed, at most one leading area
        // prefix is removed if text follows it, and the first letter is capitalised.
        // "Twilight_Snow" becomes "Twilight Snow" and then "Snow".
        if (string.IsNullOrEmpty(raw)) return "?";
        string s = raw.Replace('_', ' ');
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (i > 0 && char.IsUpper(ch) && char.IsLower(s[i - 1])) sb.Append(' ');
            sb.Append(ch);
        }
        s = sb.ToString().Trim();
        s = s.Replace("Thunder Storm", "Thunderstorm").Replace("Snow Storm", "Snowstorm").Replace("Ashrain", "Ash Rain");
        string[] prefixes = { "Twilight ", "Heath ", "Mistlands ", "Ashlands ", "Deep North ", "Deep Forest " };
        foreach (string p in prefixes)
        {
            if (s.StartsWith(p) && s.Length > p.Length)
            {
                s = s.Substring(p.Length);
                break;
            }
        }
        if (s.Length > 0) s = char.ToUpper(s[0]) + s.Substring(1);
        return s;
    }

    string Short(string friendly)
    {
        if (friendly == "Thunderstorm") return "T-Storm";
        // "Thunderstorm" is exactly 12 letters and would pass the cut, so it gets a shorter label;
        // anything longer than 12 is cut to its first 12 characters.
        return friendly.Length > 12 ? friendly.Substring(0, 12) : friendly;
    }

    bool visible, bossActive;
    float nextRefresh, bossStart, nextGuiRead, nextUiCheck;
    bool uiOpen;

    /// <summary>
    /// Pressing the key clears autoShown, so a manual choice isn't undone when boss weather ends.
    /// The override check runs even while hidden so auto-show can open the panel, but the forecast
    /// is rebuilt only while visible.
    /// </summary>
    void Update()
    {
        if (Input.GetKeyDown(toggleKey.Value))
        {
            visible = !visible;
            autoShown = false;
        }
        if (Time.time >= nextRefresh)
        {
            // nextRefresh starts at 0, so the first frame refreshes at once, and after that at
            // most once a second.
            nextRefresh = Time.time + 1f;
            CheckOverride();
            if (visible) RefreshForecast();
        }
    }

    // Name of the environment override (boss weather) if one is set, else empty.
    string GetOverride()
    {
        // Any failure or a null result is treated as no override, so an error can never start boss
        // mode.
        try
        {
            if (EnvMan.instance == null) return "";
            string o = Traverse.Create(EnvMan.instance).Method("GetEnvironmentOverride")
                .GetValue<string>();
            return o ?? "";
        }
        catch { return ""; }
    }

    bool autoShown; // only hide on clear if the panel put itself up

    // Called from Update(), before the panel is drawn.
    void CheckOverride()
    {
        // This detects edges: bossStart and auto-show happen only when an override appears, while
        // bossName is updated on every call, so a change of override mid-event shows the new name.
        string o = GetOverride();
        bool boss = o != "";
        if (boss && !bossActive)
        {
            bossStart = Time.time;
            // Auto-show only pops the panel up when it's hidden.
            if (autoShow.Value && !visible)
            {
                visible = true;
                autoShown = true;
            }
        }
        else if (!boss && bossActive)
        {
            if (autoShown) { visible = false; autoShown = false; } // whoever popped it up takes it down
        }
        bossActive = boss;
        bossName = o;
    }

    void RefreshForecast()
    {
        // The lists are cleared first, so an early return while the game isn't ready leaves them
        // empty rather than stale.
        currentLines.Clear(); forecastRows.Clear(); bossLines.Clear();

        if (EnvMan.instance == null || ZNet.instance == null || Player.m_localPlayer == null
            || WorldGenerator.instance == null) return;

        EnvMan env = EnvMan.instance;
        Traverse et = Traverse.Create(env);

        // Convert.ToInt64 accepts whichever numeric type the fields hold. The period index is now
        // divided by the period length, truncated: with 666-second periods and now at 10000, the
        // period is 15, and slot i starts at (15 + i) * 666.
        long periodSeconds = Convert.ToInt64(et.Field("m_environmentDuration").GetValue());
        long dayLength = Convert.ToInt64(et.Field("m_dayLengthSec").GetValue());
        double now = ZNet.instance.GetTimeSeconds();
        long period = (long)(now / periodSeconds);

        Vector3 p = Player.m_localPlayer.transform.position;
        BiomeSector sector = WorldGenerator.instance.GetBiomeSector(p, false);
        bool ashlands = WorldGenerator.IsAshlands(p.x, p.z);
        bool deepNorth = WorldGenerator.IsDeepnorth(p.x, p.z);
        string current = env.GetCurrentEnvironment().m_name;
        string biome = sector.Biome.ToString();
        string[] predicted = new string[6];
        // Six consecutive periods are predicted; slot 0 is the one now in progress.
        for (int i = 0; i < 6; i++) predicted[i] = PredictWeather(env, period + i, sector, ashlands, deepNorth);

        // Seven-day outlook: the weather at noon and late at night of each day.
        long dayIndex = (long)(now / dayLength);
        // dayIndex is the current day, counted from 0. Each day is sampled at half the day and at 0.92
        // of it, clamped to now so that times already past today use the current period. With
        // dayLength 1800 and now 2000, day 0's noon is 2700 and its night sample is 3456.
        int today = env.GetDay();
        for (int d = 0; d < 7; d++)
        {
            double dayStart = (dayIndex + d) * (double)dayLength;
            double noon = Math.Max(dayStart + dayLength * 0.5, now);
            double lateEvening = Math.Max(dayStart + dayLength * 0.92, now);
            // (long)noon is cast before the integer division, which gives a whole period index.
            string dayW = PredictWeather(env, (long)noon / periodSeconds, sector, ashlands, deepNorth);
            string nightW = PredictWeather(env, (long)lateEvening / periodSeconds, sector, ashlands, deepNorth);
            extLabel[d] = d == 0 ? "Today" : "Day " + (today + d);
            extDayIcon[d] = SpriteFor(dayW, IsNight(noon, dayLength));
            extDayName[d] = Short(Friendly(dayW));
            // The night icon always asks for night, so clear weather shows the moon there.
            extNightIcon[d] = SpriteFor(nightW, true);
            extNightName[d] = Short(Friendly(nightW));
        }

        headerRight = "Day " + env.GetDay() + "  ~" + FormatClock(now, dayLength);
        currentIcon = SpriteFor(current, IsNight(now, dayLength));
        currentLines.Add("Weather: " + Friendly(current));
        currentLines.Add("Area: " + biome);
        // If the prediction for the current period differs from what EnvMan reports, the current
        // line says so.
        if (predicted[0] != current) currentLines.Add("(Transition or event)");

        for (int i = 0; i < 6; i++)
        {
            double at = (period + i) * (double)periodSeconds;
            // Minutes are truncated toward zero, so a period starting 119 seconds from now reads
            // "In 1 min".
            int minutes = (int)((at - now) / 60.0);
            string when = i == 0 ? "Now" : "In " + minutes + " min (~" + FormatClock(at, dayLength) + ")";
            forecastRows.Add(new Row
            {
                text = when + ": " + Friendly(predicted[i]),
                icon = SpriteFor(predicted[i], IsNight(i == 0 ? now : at, dayLength))
            });
        }

        ticker = "No weather change expected soon in the " + biome + "     ***     Valheim WeatherStar     ***     ";
        // The first slot from 1 to 5 that differs from slot 0 sets the message; if none differs,
        // the default text set above stays.
        for (int i = 1; i < 6; i++)
        {
            if (predicted[i] != predicted[0])
            {
                int minutes = (int)(((period + i) * (double)periodSeconds - now) / 60.0);
                ticker = "Weather change expected: " + Friendly(predicted[i]) + " in about "
                    + minutes + " minutes     ***     " + biome + " forecast     ***     ";
                break;
            }
        }

        // During an override the boss ticker replaces whatever was set above, and bossLines fills
        // only in this case.
        if (bossActive)
        {
            bossLines.Add("Event weather: " + Friendly(bossName));
            bossLines.Add("Area: " + biome);
            bossLines.Add("Normal forecast on hold");
            ticker = "***  boss weather alert: " + Friendly(bossName) + "  ***     the normal forecast is on hold until the event ends     ";
        }
    }

    /// <summary>
    /// Turns the day fraction into a 24-hour clock: 0.5 gives 12:00, and 0.92 gives 22.08 hours,
    /// which is 22:04.
    /// </summary>
    string FormatClock(double sec, long dayLength)
    {
        double frac = (sec % dayLength) / dayLength;
        int h = (int)(frac * 24), m = (int)(((frac * 24) - h) * 60);
        return h.ToString("00") + ":" + m.ToString("00");
    }

    // Predicts the weather for a period the way EnvMan does: seed Random with the period,
    // pick a weighted environment, then apply the Ashlands and Deep North overrides.
    // Random's state is saved and restored so the game's own draws are not disturbed.
    string PredictWeather(EnvMan env, long period, BiomeSector sector, bool ashlands, bool deepNorth)
    {
        // The period is cast to int for the seed. The finally block restores the random state even
        // on the "?" return or an exception. In the override loop a later matching entry wins, and
        // within one entry the Deep North flag is checked after the Ashlands one.
        UnityEngine.Random.State old = UnityEngine.Random.state;
        try
        {
            UnityEngine.Random.InitState((int)period);
            List<EnvEntry> available = env.GetAvailableEnvironments(sector);
            if (available == null || available.Count == 0) return "?";
            // SelectWeightedEnvironment is private, so it is called by reflection with the list as
            // its only argument, right after seeding.
            EnvSetup picked = Traverse.Create(env).Method("SelectWeightedEnvironment", new object[] { available })
                .GetValue<EnvSetup>();
            foreach (EnvEntry e in available)
            {
                if (e.m_ashlandsOverride && ashlands) picked = e.m_env;
                if (e.m_deepnorthOverride && deepNorth) picked = e.m_env;
            }
            return picked != null ? picked.m_name : "?";
        }
        finally { UnityEngine.Random.state = old; }
    }

    void BuildStyles()
    {
        // GUI.skin is read here, which Unity allows only during OnGUI. Every other style is cloned
        // from textStyle, so they share its font, bold weight and white colour unless changed.
        textStyle = new GUIStyle(GUI.skin.label);
        textStyle.font = starFont;
        textStyle.fontSize = 30;
        textStyle.fontStyle = FontStyle.Bold;
        textStyle.normal.textColor = Color.white;
        textStyle.wordWrap = false;
        titleStyle = new GUIStyle(textStyle) { fontSize = 30 };
        rightStyle = new GUIStyle(textStyle) { fontSize = 20 };
        rightStyle.alignment = TextAnchor.UpperRight;
        tickerStyle = new GUIStyle(textStyle) { fontSize = 28 };
        smallStyle = new GUIStyle(textStyle) { fontSize = 18 };
        smallStyle.alignment = TextAnchor.UpperCenter;
        smallStyle.wordWrap = true;
        labelStyle = new GUIStyle(textStyle) { fontSize = 15 };
        labelStyle.alignment = TextAnchor.UpperCenter;
    }

    // Same text twice, in black, nudged down and to the right, before the real thing
    // goes on top. Keeps the panel legible against the red flash and the blue gradient.
    void DrawShadowed(Rect r, string text, GUIStyle style, Color color)
    {
        // The text is upper-cased. The style's own colour is put back afterwards, so shared styles
        // are not left black or tinted for later labels.
        text = text.ToUpper();
        Color before = style.normal.textColor;
        style.normal.textColor = Color.black;
        GUI.Label(new Rect(r.x + 3, r.y + 3, r.width, r.height), text, style);
        style.normal.textColor = color;
        GUI.Label(r, text, style);
        style.normal.textColor = before;
    }

    // When a string is too wide for its box to show, try smaller text.
    void DrawFit(Rect r, string text, GUIStyle style, Color c)
    {
        // The font shrinks in proportion to the overflow: at size 30, a 300-pixel-wide string in a
        // 200-pixel box drops to 20, never below 9. The original size is restored after drawing,
        // because styles are shared.
        int size = style.fontSize;
        if (!string.IsNullOrEmpty(text))
        {
            // Measured upper-cased, because that is how DrawShadowed draws it.
            text = text.ToUpper();
            float widest = 0;
            if (style.wordWrap)
            {
                // Wrapped labels break at spaces, so the widest word is what needs fitting.
                foreach (string w in text.Split(' '))
                    widest = Mathf.Max(widest, style.CalcSize(new GUIContent(w)).x);
            }
            else
            {
                // Unwrapped labels are one line, so the whole string has to fit.
                widest = style.CalcSize(new GUIContent(text)).x;
            }
            if (widest > r.width) style.fontSize = Mathf.Max(9, (int)(size * r.width / widest));
        }
        DrawShadowed(r, text, style, c);
        style.fontSize = size;
    }

    // Draws a sprite by name at a given position and size, scaled nearest neighbour so the
    // pixel rows land exactly (which is the whole point of pixel art).
    void DrawSprite(string name, float x, float y, float w, float h)
    {
        // An unknown name draws nothing; a name with a frame set draws its current frame from
        // PickFrame.
        Texture2D t;
        if (sprites.TryGetValue(name, out t))
            GUI.DrawTexture(new Rect(x, y, w, h), PickFrame(name, t));
    }
}
