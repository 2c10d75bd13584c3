/*
 * Builds per-material colour palettes from hex strings. Init parses each BaseSet entry into
 * ColorSetBase and derives tinted variants into parallel static arrays that share the same
 * material index. Every array has Settings.MaterialsCount slots and holds default colours until
 * Init runs, so call Init before reading any palette.
 */
using UnityEngine;

public class Colors
{
    public static Color[] ColorSetBase = new Color[Settings.MaterialsCount];
    public static Color[] ColorSetV = new Color[Settings.MaterialsCount];
    public static Color[] ColorSetH = new Color[Settings.MaterialsCount];
    public static Color[] ShadowSet = new Color[Settings.MaterialsCount];
    public static Color[] PlayerSet = new Color[Settings.MaterialsCount];
    public static Color[] ColorSetLight = new Color[Settings.MaterialsCount];
    /// <summary>
    /// Six-digit hex codes without a leading '#'; Init reads indices 0 to MaterialsCount-1, so this
    /// list needs at least that many entries.
    /// </summary>
    public static string[] BaseSet = new string[] {   
        "38cefa",
    "00eaff",
    "b558ff",
    "fa39cf",
    "ff0000",
    "ffa800",
    "00ff0c",
    "000cff",
    "5c6fff",
    "8135de",
    "ff7ae1",
    "a4db31",
    "31bebd",
    "c1fe3f",
    "ffec30",
    "21b0ff",
    "c600ff",
    "fd51a3",
    "313531",
    "007d4a", 
    "6b656b",
    "ffffff"
    };

    /// <summary>
    /// Scales each channel by 1.2, clamps it to 1 and forces alpha opaque; e.g. r 0.9 becomes 1.08
    /// and is stored as 1.
    /// </summary>
    private static Color ToColorV(Color c)
    {
        float R = c.r * 1.2f;
        if (R > 1f) R = 1f;
        float G = c.g * 1.2f;
        if (G > 1f) G = 1f;
        float B = c.b * 1.2f;
        if (B > 1f) B = 1f;
        c = new Color(R, G, B, 1f);
        return c;
    }
    /// <summary>
    /// Works like ToColorV with a factor of 1.5, so channels above about 0.67 saturate at 1.
    /// </summary>
    private static Color ToColorLight(Color c)
    {
        float R = c.r * 1.5f;
        if (R > 1f) R = 1f;
        float G = c.g * 1.5f;
        if (G > 1f) G = 1f;
        float B = c.b * 1.5f;
        if (B > 1f) B = 1f;
        
        c = new Color(R, G, B, 1f);
        return c;
    }

    private static Color ToColorShadow(Color c)
    {
        // A factor of 0.75 can't push a channel above 1, so no clamping is needed.
        c = new Color(c.r * 0.75f, c.g * 0.75f, c.b * 0.75f, 1f);
        return c;
    }

    private static Color ToColorPlayer(Color c)
    {
        float R = c.r * 1.2f;
        if (R > 1f) R = 1f;
        float G = c.g * 1.2f;
        if (G > 1f) G = 1f;
        float B = c.b * 1.2f;
        if (B > 1f) B = 1f;
        c = new Color(R, G, B, 1f);
        return c;
    }

    private static Color GetC(int r, int g, int b)
    {
        return new Color(r / 255f, g / 255f, b / 255f);
    }

    private static Color StringToColor(string col)
    {
        // Appends FF as the alpha byte, giving #RRGGBBAA with full opacity.
        ColorUtility.TryParseHtmlString("#" + col + "FF", out Color newCol);

        return newCol;
    }

    public static void Init()
    {
        for (var i = 0; i < Settings.MaterialsCount; i++)
        {
            ColorSetBase[i] = StringToColor(BaseSet[i]);
            ColorSetV[i] = ToColorV(ColorSetBase[i]);
            ColorSetH[i] = ColorSetBase[i];
            ShadowSet[i] = ToColorShadow(ColorSetBase[i]);
            PlayerSet[i] = ToColorPlayer(ColorSetBase[i]);
            ColorSetLight[i] = ToColorLight(ColorSetBase[i]);
        }
    }
}
