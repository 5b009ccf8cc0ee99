/*
 * Builds minimap icon PNGs by tinting mask and overlay textures loaded from Resources with palette
 * colors. It writes the results to Application.dataPath/Resources/UI/MinimapIcons. Regenerate
 * writes, in order, three four-colour-mode starter icons (owned, allied, enemy), eight team
 * markers, and eight nine-colour-mode starter icons. Each file is overwritten through
 * File.WriteAllBytes. Palette indices come straight from the MPIconType values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IconRegenerator
{
    /// <summary>
    /// Given the indexing below, fourCMColors needs at least 3 entries and nineCMColors at least 8.
    /// </summary>
    internal void Regenerate(Color[] fourCMColors, Color[] nineCMColors)
    {
        RegenerateStarterFourColorMode(fourCMColors);
        RegenerateTeamMarkers(nineCMColors);
        RegenerateStarterNineColorMode(nineCMColors);
    }

    private void RegenerateTeamMarkers(Color[] nineCMColors)
    {
        // Starter8 has value 7, so the loop runs 0..7 and writes team_marker1.png through
        // team_marker8.png using nineCMColors[0..7].
        var maxEnumIndex = (int)MPIconType.Starter8;
        for (var i = 0; i <= maxEnumIndex; i++)
        {
            var iconType = (MPIconType)i;
            var icon = CreateTeamMarkerIcon(iconType, nineCMColors, UIColorPalettes.ColorMode.Nine);
            var bytes = icon.EncodeToPNG();
            string file = Application.dataPath + "/Resources/UI/MinimapIcons/" + 
                "team_marker" + (i+1) + ".png";
            System.IO.File.WriteAllBytes(file, bytes);
        }
    }

    private void RegenerateStarterFourColorMode(Color[] fourCMColors)
    {
        // Each key picks the palette colour and each value is the file-name suffix, e.g.
        // StarterAllied writes multi_starter_allied.png.
        var stateMap = new Dictionary<MPIconType, string>
        {
            {MPIconType.StarterOwned, "owned"},
            {MPIconType.StarterAllied, "allied"},
            {MPIconType.StarterEnemy, "enemy"},
        };
        foreach (var entry in stateMap)
        {
            var icon = CreateStarterIcon(entry.Key, fourCMColors, UIColorPalettes.ColorMode.Four);
            var bytes = icon.EncodeToPNG();
            string file = Application.dataPath + "/Resources/UI/MinimapIcons/" +
                "multi_starter_" + entry.Value + ".png";
            System.IO.File.WriteAllBytes(file, bytes);
        }
    }

    /// <summary>
    /// Writes multi_starter1.png to multi_starter8.png, one per Starter1..Starter8, coloured with
    /// nineCMColors at the same index.
    /// </summary>
    private void RegenerateStarterNineColorMode(Color[] nineCMColors)
    {
        var maxEnumIndex = (int)MPIconType.Starter8;
        for (var i = 0; i <= maxEnumIndex; i++)
        {
            var iconType = (MPIconType)i;
            var icon = CreateStarterIcon(iconType, nineCMColors, UIColorPalettes.ColorMode.Nine);
            var bytes = icon.EncodeToPNG();
            string file = Application.dataPath + "/Resources/UI/MinimapIcons/" +
                "multi_starter" + (i + 1) + ".png";
            System.IO.File.WriteAllBytes(file, bytes);
        }

    }

    private Texture2D CreateStarterIcon(MPIconType iconType, Color[] colors, UIColorPalettes.ColorMode colorMode)
    {
        // The mask's size sets the output size and loop bounds.
        var overlay = Resources.Load<Texture2D>("UI/MinimapIcons/multi_starter_overlay");
        var mask = Resources.Load<Texture2D>("UI/MinimapIcons/multi_starter_mask");
        var  newTex = new Texture2D(mask.width, mask.height, TextureFormat.ARGB32, false);

        int colorIndex;
        switch (colorMode)
        {
            // Four-colour mode subtracts 8, so StarterOwned (8) uses colors[0], StarterAllied
            // colors[1] and StarterEnemy colors[2]. A Starter1..Starter8 value would give a
            // negative index and throw.
            case UIColorPalettes.ColorMode.Four: colorIndex = (int) iconType - 8; break;
            case UIColorPalettes.ColorMode.Nine: colorIndex = (int) iconType; break;
            default: throw new Exception("No such enum defined");
        }
        var colorToUtilize = colors[colorIndex];
        for (var x = 0; x < mask.width; x++)
        {
            for (var y = 0; y < mask.height; y++)
            {
                var overlayPixel = overlay.GetPixel(x, y);
                var maskPixel = mask.GetPixel(x, y);
                Color newPixel;
                // Pixels with zero mask alpha become fully transparent. All other pixels blend
                // from the palette colour toward the overlay pixel by the overlay's alpha and are
                // then forced opaque. For example, overlay alpha 0 gives the pure palette colour
                // and alpha 0.5 gives the midpoint.
                if (0 == maskPixel.a)
                {
                    newPixel = new Color(0, 0, 0, 0);
                }
                else
                {
                    newPixel = Color.Lerp(colorToUtilize, overlayPixel, overlay.GetPixel(x, y).a);
                    newPixel.a = 1;
                }
                newTex.SetPixel(x, y, newPixel);
            }
        }

        return newTex;
    }

    private Texture2D CreateTeamMarkerIcon(MPIconType iconType, Color[] colors, UIColorPalettes.ColorMode colorMode)
    {
        var overlay = Resources.Load<Texture2D>("UI/MinimapIcons/team_marker_overlay");
        var mask = Resources.Load<Texture2D>("UI/MinimapIcons/team_marker_mask");
        var newTex = new Texture2D(mask.width, mask.height, TextureFormat.ARGB32, false);

        int colorIndex = (int)iconType;
        var colorToUtilize = colors[colorIndex];
        for (var x = 0; x < mask.width; x++)
        {
            for (var y = 0; y < mask.height; y++)
            {
                var overlayPixel = overlay.GetPixel(x, y);
                var maskPixel = mask.GetPixel(x, y);
                Color newPixel;
                if (0 == maskPixel.a)
                {
                    // Unlike starter icons, team markers keep the overlay pixel outside the mask,
                    // so the overlay can show beyond the tinted area.
                    newPixel = overlayPixel;
                }
                else
                {
                    newPixel = Color.Lerp(colorToUtilize, overlayPixel, overlay.GetPixel(x, y).a);
                    newPixel.a = 1;
                }
                newTex.SetPixel(x, y, newPixel);
            }
        }

        return newTex;
    }


    /// <summary>
    /// Declaration order matters: the numeric values serve as palette indices and loop bounds
    /// above.
    /// </summary>
    internal enum MPIconType
    {
        Starter1,
        Starter2,
        Starter3,
        Starter4,
        Starter5,
        Starter6,
        Starter7,
        Starter8,
        StarterOwned,
        StarterAllied,
        StarterEnemy,
        Station,
        Zeppelin1,
        Zeppelin2,
        Zeppelin3,
        Zeppelin4,
        Zeppelin5,
        Zeppelin6,
        Zeppelin7,
        Flag,
    };
}
