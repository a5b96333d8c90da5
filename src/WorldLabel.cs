using UnityEngine;

/// Русские буквы на подписях. Дефолтный шрифт TextMesh без кириллицы, так что
/// один раз берём, что есть, и дальше везде им пишем.
public static class WorldLabel
{
    private static Font font;

    public static void Apply(TextMesh tm)
    {
        // The font is looked up once and cached; after a failed lookup it is tried again on each
        // call.
        if (font == null)
        {
            font = UiFont.Get();
        }
        if (font == null)
        {
            Debug.LogWarning("Не нашёл шрифт — подписей не будет");
            return;
        }

        // Font and material must change together; otherwise the TextMesh draws with the old
        // material's atlas and the glyphs come out garbled.
        tm.font = font;
        Renderer r = tm.GetComponent<Renderer>();
        if (r != null)
        {
            r.sharedMaterial = font.material;
        }
    }
}
