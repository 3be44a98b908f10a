/*
 * Draws a retro weather-console panel on every GUI frame, either centered at the top of the screen
 * or docked beside the map, with the visible page chosen from the clock. OnGUI works out scale and
 * position, paints the background and header, then renders one page from the shared line lists and
 * seven-day arrays, which are filled elsewhere. While a boss is active, the rotation is replaced
 * by an alert page. DrawBoat paints a sea strip and, under a boss, hands it to DrawFight, which
 * asks BossLook for sprites and title. The ticker, scanlines and boss border and flash come last,
 * and the GUI matrix is restored at the end.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// 8-bit weather console modeled on The Weather Channel's Weather Star 4000.
// Pages rotate in turn: local conditions, local forecast, then the extended outlook.

public partial class WeatherStarPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Re-read at most once a second in OnGUI from the stored GuiScale preference and clamped to
    /// 0.5–1.5, or held at 1 when followUi is off.
    /// </summary>
    float guiScale = 1f;
    Dictionary<string, Texture2D> sprites = new Dictionary<string, Texture2D>();
    Dictionary<string, List<Texture2D>> frameSets = new Dictionary<string, List<Texture2D>>();
    List<string> currentLines = new List<string>();
    List<Row> forecastRows = new List<Row>();
    List<string> bossLines = new List<string>();
    string currentIcon = "cloud";
    /// <summary>
    /// These five arrays share index d, one entry per column of DrawExtended; null labels and names
    /// are drawn as empty text.
    /// </summary>
    string[] extLabel = new string[7];
    string[] extDayIcon = new string[7];
    string[] extDayName = new string[7];
    string[] extNightIcon = new string[7];
    string[] extNightName = new string[7];
    string headerRight = "";
    string ticker = "";
    string bossName = "";
    readonly Color gold = new Color(1f, 0.85f, 0.2f);

    /// <summary>
    /// Tests lowercase substrings in a fixed order and the first match wins, so a name containing
    /// both "bone" and "queen" yields Bonemass. With no match, key stays empty, which DrawFight
    /// treats as the generic boss sprites, and title keeps the Friendly(bossName) value.
    /// </summary>
    void BossLook(out string key, out string title)
    {
        string n = (bossName ?? "").ToLower();
        key = "";
        title = Friendly(bossName);
        if (n.Contains("eikthyr")) { key = "eikthyr"; title = "Eikthyr"; }
        else if (n.Contains("gdking") || n.Contains("elder")) { key = "elder"; title = "The Elder"; }
        else if (n.Contains("bonemass") || n.Contains("bone")) { key = "bonemass"; title = "Bonemass"; }
        else if (n.Contains("moder")) { key = "moder"; title = "Moder"; }
        else if (n.Contains("goblin") || n.Contains("yagluth")) { key = "yagluth"; title = "Yagluth"; }
        else if (n.Contains("queen")) { key = "queen"; title = "The Queen"; }
        else if (n.Contains("fader")) { key = "fader"; title = "Fader"; }
    }

    void DrawFight(float oy)
    {
        BossLook(out string key, out string title);
        // For example, key "moder" gives "b_moder0" for the idle pose and "b_moder1" for the hurt
        // pose.
        string bossF0 = key == "" ? "boss0" : "b_" + key + "0";
        string bossF1 = key == "" ? "boss1" : "b_" + key + "1";
        float t = Time.time;
        float period = 3.2f;
        // One 3.2 s loop: for p up to 1 the hero walks from 300 to 410, until 1.6 it holds an
        // attack pose, until 2.4 it hops back to 340 on a 16-unit arc, then it walks home to 300.
        // At t=5.0, p=1.8 and hx=392.5.
        float p = t % period;
        float shake = Mathf.Sin(t * 14f) * 2f;
        float hx; string heroF = "hero0"; float hy = 34f + oy;
        if (p < 1f) { hx = Mathf.Lerp(300f, 410f, p / 1f); hy += Mathf.Abs(shake); }
        else if (p < 1.6f) { hx = 410f; heroF = "hero1"; }
        else if (p < 2.4f) { hx = Mathf.Lerp(410f, 340f, (p - 1.6f) / 0.8f); hy -= Mathf.Sin((p - 1.6f) / 0.8f * Mathf.PI) * 16f; }
        else { hx = Mathf.Lerp(340f, 300f, (p - 2.4f) / 0.8f); hy += Mathf.Abs(shake); }
        // The strike window sits inside the attack pose, so the boss jitters and turns red while
        // being hit; the hurt window falls in the hop back and shows the second frame, 3 units
        // higher.
        bool strike = p > 1.15f && p < 1.5f;
        bool hurt = p > 1.8f && p < 2.4f;
        float bx = 470f + (strike ? Mathf.Sin(t * 70f) * 4f : 0f);
        float by = 8f + (hurt ? -3f : 0f);
        if (strike) GUI.color = new Color(1f, 0.55f, 0.55f, 1f);
        DrawSprite(hurt ? bossF1 : bossF0, bx, by, 160, 160);
        // The tint is reset before the hero is drawn so that only the boss turns red.
        GUI.color = Color.white;
        DrawSprite(heroF, hx, hy, 56, 48);
        if (p > 1.1f && p < 1.4f) DrawSprite("spark", hx + 50f, hy + 8f, 24, 24);
        // HP bar
        float frac = 1f - (t % 24f) / 24f;
        GUI.color = new Color(0.1f, 0.05f, 0.1f, 0.9f);
        GUI.DrawTexture(new Rect(bx - 2f, 0f, 164f, 8f), Texture2D.whiteTexture);
        GUI.color = new Color(0.85f, 0.15f, 0.2f, 1f);
        GUI.DrawTexture(new Rect(bx, 2f, 160f * frac, 4f), Texture2D.whiteTexture);
        GUI.color = Color.white;
        DrawFit(new Rect(290f, oy, 170f, 24f), title, labelStyle, Color.white);
    }

    void DrawBoat(Rect panel, bool boss)
    {
        // Both sprites are required; if either is missing, the whole strip is skipped, fight
        // included.
        if (!sprites.TryGetValue("boat", out Texture2D boat) || !sprites.TryGetValue("wave", out Texture2D wv)) return;
        // Under a boss the boat strip becomes a fight.
        float oy = boss ? 80f : 0f;
        // The group rises by oy and grows by the same amount, so group-local wave y 76+oy keeps
        // the waves at panel.y+426 in both modes.
        GUI.BeginGroup(new Rect(panel.x, panel.y + 350f - oy, 640f, 96f + oy));
        if (boss) { DrawFight(oy); }
        else
        {
        float dx = Time.time * 55f;
        // The boat x cycles from -100 to 740 every 840 units, about 15.3 s at 55 units/s, entering
        // off the left edge and leaving off the right.
        float bx = -100f + dx % 840f;
        float bob = Mathf.Sin(Time.time * 3f) * 3f;
        GUI.DrawTexture(new Rect(bx, 22f + bob, 80f, 64f), PickFrame("boat", boat));
        // Each pass has its own fixed fate: on some passes a sea serpent chases the boat.
        int pass = Mathf.FloorToInt(dx / 840f);
        // pass counts completed crossings. Because 37 ends in 7, the remainder repeats every ten
        // passes and three of each ten get a serpent: pass 0 gives 1 (yes), pass 1 gives 8 (no),
        // pass 3 gives 2 (yes).
        if ((pass * 37 + 11) % 10 < 3)
        {
            float frac = Mathf.Clamp01((bx + 100f) / 840f);
            // The head trails the boat by 230 units at the start of a pass and by 100 at the end,
            // so it seems to close in.
            float sp = bx - (230f - 130f * frac);
            float ts = Time.time * 5f;
            // Segments are drawn farthest first, each 28 units further back with a lagging phase,
            // and the head is painted last so it sits on top.
            for (int i = 4; i >= 1; i--)
                DrawSprite("serp_body", sp - 28f * i + 10f, 50f + Mathf.Sin(ts - i * 1.1f) * 8f, 40f, 32f);
            DrawSprite("serp_head", sp, 18f + Mathf.Sin(ts) * 8f, 80f, 64f);
        }
        }
        // The start offset wo runs 0–32, one tile width, so the row scrolls without a visible
        // seam, and starting at -wo keeps the left edge covered.
        float wo = (Time.time * 30f) % 32f;
        for (float x = -wo; x < 640f; x += 32f)
            GUI.DrawTexture(new Rect(x, 76f + oy, 32f, 16f), PickFrame("wave", wv));
        GUI.color = Color.white;
        GUI.EndGroup();
    }

    void DrawExtended(Rect panel)
    {
        // Each column is about 91.4 units wide, and cx is its center.
        float cw = 640f / 7f;
        for (int d = 0; d < 7; d++)
        {
            float cx = panel.x + (d + 0.5f) * cw;
            DrawFit(new Rect(cx - cw / 2f + 1f, panel.y + 80f, cw - 2f, 28f), extLabel[d] ?? "", labelStyle, gold);
            // big day icon
            DrawIcon(extDayIcon[d], cx - 40f, panel.y + 106f, 80f);
            DrawFit(new Rect(cx - 45f, panel.y + 188f, 90f, 46f), extDayName[d] ?? "", smallStyle, Color.white);
            // small night icon
            DrawIcon(extNightIcon[d], cx - 22f, panel.y + 240f, 44f);
            DrawFit(new Rect(cx - 45f, panel.y + 288f, 90f, 46f), extNightName[d] ?? "", smallStyle, new Color(0.75f, 0.85f, 1f));
        }
        DrawShadowed(new Rect(panel.x, panel.y + 332f, 640f, 28f), "Top: noon     Bottom: late evening", labelStyle, Color.white);
    }

    void OnGUI()
    {
        // Until currentLines has content, nothing is drawn, not even the boss alert.
        if (!visible || currentLines.Count == 0) return;
        // Checked ten times a second on unscaled time, so the check keeps running when game time
        // is slowed or stopped; any listed screen being open hides the overlay.
        if (Time.unscaledTime >= nextUiCheck)
        {
            nextUiCheck = Time.unscaledTime + 0.1f;
            uiOpen = StaticBool(typeof(InventoryGui), "IsVisible") || StaticBool(typeof(Menu), "IsVisible")
                     || StaticBool(typeof(Minimap), "IsOpen") || StaticBool(typeof(TextInput), "IsVisible")
                     || StaticBool(typeof(StoreGui), "IsVisible");
        }
        if (uiOpen) return;
        // A null textStyle means styles are not built yet, so they are built once on the first
        // drawn frame.
        if (textStyle == null) BuildStyles();
        bool overMap = position.Value != "TopCenter";
        if (Time.time >= nextGuiRead)
        {
            nextGuiRead = Time.time + 1f;
            guiScale = followUi.Value ? Mathf.Clamp(PlayerPrefs.GetFloat("GuiScale", 1f), 0.5f, 1.5f) : 1f;
        }
        // res scales against 1080 rows, so 1440 gives about 1.33. With scale 1, UI scale 1 and
        // 1080p at top center, f is 0.75 and the 640-unit panel is 480 px wide.
        float res = Mathf.Clamp(Screen.height / 1080f, 0.5f, 3f);
        float f = scale.Value * guiScale * res * (overMap ? 0.45f : 0.75f);
        if (overMap && followUi.Value)
        {
            if (Time.time >= nextMapRead) { nextMapRead = Time.time + 0.5f; ReadMapRect(); }
            // Once the map rect is known, it overrides the formula: a 300 px map with scale 1
            // gives f of about 0.703, so the panel is 450 px, 1.5 times the map width.
            if (mapRectOk) f = scale.Value * mapRect.width * 1.5f / 640f;
        }
        Matrix4x4 saved = GUI.matrix;
        // From here on, coordinates are in 640×480 panel units, so screen distances are divided by
        // f.
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(f, f, 1f));

        bool boss = bossActive;
        float agoB = Time.time - bossStart;
        float shakeX = 0f, shakeY = 0f;
        // The shake starts at 6 units and falls linearly to zero over two seconds, so it is 3
        // units one second in.
        if (boss && bossFlash.Value && agoB < 2f)
        {
            float amp = 6f * (1f - agoB / 2f);
            shakeX = Mathf.Sin(Time.time * 60f) * amp;
            shakeY = Mathf.Cos(Time.time * 47f) * amp;
        }
        Rect panel;
        if (overMap)
        {
            // Subtracting mapRect.y from the screen height turns a bottom-origin y into the
            // top-origin y that GUI uses; the fallback uses fixed fractions of the screen height.
            if (followUi.Value && mapRectOk)
                // Follow the map panel exactly: right edge flush with it, top just below it.
                panel = new Rect(mapRect.xMax / f - 640f + shakeX,
                                 (Screen.height - mapRect.y + 10f * res) / f + shakeY, 640f, 480f);
            else
                panel = new Rect((Screen.width - 0.039f * Screen.height * guiScale) / f - 640f + shakeX,
                                 (0.233f * Screen.height) * guiScale / f + shakeY, 640f, 480f);
        }
        else
            panel = new Rect((Screen.width / f - 640f) / 2f + shakeX, 10f + shakeY, 640f, 480f);
        GUI.DrawTexture(panel, boss ? bossBgTex : bgTex);
        GUI.DrawTexture(new Rect(panel.x, panel.y, 640f, 70f), boss ? bossHeaderTex : headerTex);

        // Page 3 appears only during a boss. Otherwise each page lasts slideSeconds: with 8, pages
        // 0, 1 and 2 cover 0–8, 8–16 and 16–24 s, then repeat.
        int page = boss ? 3 : (int)(Time.time / slideSeconds.Value) % 3;
        // Toggles every half second.
        bool flash = (int)(Time.time * 2f) % 2 == 0;   // the Star's attention pulse
        string heading = "Current Conditions";
        if (page == 1) heading = "Local Forecast";
        else if (page == 2) heading = "Extended Forecast";
        else if (page == 3) heading = "Boss Weather Alert";
        Color titleColor = boss && flash ? Color.white : gold;
        DrawFit(new Rect(panel.x + 20f, panel.y + 14f, 330f, 50f), heading, titleStyle, titleColor);
        DrawFit(new Rect(panel.x + 360f, panel.y + 20f, 260f, 40f), headerRight, rightStyle, Color.white);

        if (page == 0)
        {
            for (int i = 0; i < currentLines.Count; i++)
                DrawFit(new Rect(panel.x + 30f, panel.y + 92f + i * 52f, 440f, 48f), currentLines[i], textStyle, Color.white);
            DrawIcon(currentIcon, panel.x + 480f, panel.y + 96f, 144f);
        }
        else if (page == 1)
        {
            for (int i = 0; i < forecastRows.Count; i++)
            {
                DrawIcon(forecastRows[i].icon, panel.x + 24f, panel.y + 88f + i * 54f, 46f);
                DrawFit(new Rect(panel.x + 84f, panel.y + 92f + i * 54f, 540f, 48f), forecastRows[i].text, textStyle, Color.white);
            }
        }
        else if (page == 2)
        {
            DrawExtended(panel);
        }
        else
        {
            for (int i = 0; i < bossLines.Count; i++)
                DrawFit(new Rect(panel.x + 30f, panel.y + 92f + i * 52f, 440f, 48f), bossLines[i], textStyle, Color.white);
            DrawIcon("thunder", panel.x + 480f, panel.y + 96f, 144f);
        }

        GUI.DrawTexture(new Rect(panel.x, panel.y + 430f, 640f, 50f), boss ? bossHeaderTex : barTex);

        // Drawn after the page so it overlays it; under a boss, its group starts 80 units higher.
        if (showBoat.Value) DrawBoat(panel, boss);

        GUI.BeginGroup(new Rect(panel.x, panel.y + 430f, 640f, 50f));
        float w = tickerStyle.CalcSize(new GUIContent(ticker.ToUpper())).x;
        // The text enters at x 640 and leaves once fully past the left edge, so one cycle is w+640
        // units at 110 per second; for w=900 that is 14 s.
        float tx = 640f - (Time.time * 110f) % (w + 640f);
        DrawShadowed(new Rect(tx, 6f, w + 20f, 42f), ticker, tickerStyle, Color.white);
        GUI.EndGroup();

        if (scanlines.Value)
        {
            // A 2-unit line every 4 units darkens half of the rows.
            for (float y = panel.y; y < panel.yMax; y += 4f)
                GUI.DrawTexture(new Rect(panel.x, y, 640f, 2f), scanTex);
        }
        if (boss)
        {
            // The border alpha swings between 0.2 and 1.0.
            float pulse = 0.6f + 0.4f * Mathf.Sin(Time.time * 6f);
            GUI.color = new Color(1f, 1f, 1f, pulse);
            GUI.DrawTexture(new Rect(panel.x, panel.y, 640f, 4f), alertTex);
            GUI.DrawTexture(new Rect(panel.x, panel.yMax - 4f, 640f, 4f), alertTex);
            GUI.DrawTexture(new Rect(panel.x, panel.y, 4f, 480f), alertTex);
            GUI.DrawTexture(new Rect(panel.xMax - 4f, panel.y, 4f, 480f), alertTex);
            GUI.color = Color.white;
        }
        if (boss && bossFlash.Value && agoB < 3f)
        {
            // Peaks come about every 0.785 s and fade linearly to nothing by 3 s. The size is
            // divided by f so that it fills the real screen under the matrix.
            float flashAlpha = 0.3f * Mathf.Abs(Mathf.Sin(agoB * 4f)) * (1f - agoB / 3f);
            GUI.color = new Color(1f, 1f, 1f, flashAlpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width / f, Screen.height / f), alertTex);
            GUI.color = Color.white;
        }
        // The saved matrix is restored so later GUI drawing is not scaled.
        GUI.matrix = saved;
    }
}
