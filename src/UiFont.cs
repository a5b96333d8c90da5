using UnityEngine;

// Шрифт для подписей, которые рисуются кодом. В WebGL нужен свой — с кириллицей.
public static class UiFont
{
    public const string Path = "Fonts/NotoSans-Regular";
    static Font font;
    static bool tried;

    public static Font Get()
    {
        // One load attempt per session; a null result is also cached and returned from then on.
        if (tried) return font;
        tried = true;
        font = Resources.Load<Font>(Path);
        if (font == null)
        {
            Debug.LogWarning("Не нашёл шрифт " + Path + " — подписи в браузере останутся без кириллицы");
            // These built-in fonts are a fallback without the Cyrillic glyphs, as the warning
            // says.
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
        return font;
    }

    // Для GUI.Label без явного стиля: шрифт ставится прямо в скин.
    public static void ApplyToGui()
    {
        var f = Get();
        // Only assigns when the font differs, so calling this every OnGUI does not write the skin
        // again.
        if (f != null && GUI.skin != null && GUI.skin.font != f)
            GUI.skin.font = f;
    }
}
