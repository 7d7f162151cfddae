// Stand-in for Unity's UI package (UnityEngine.UI), which this machine lacks: the image, the layout groups and
// the layout look-up that the plug-in calls. Nothing is drawn.
namespace UnityEngine.UI;

/// <summary>A picture on the UI: a sprite tinted by a color.</summary>
public class Image : Behaviour
{
    public Color color { get; set; } = Color.white;
    public Sprite sprite { get; set; }
}

/// <summary>Lays its children out in a row or a column, spacing apart.</summary>
public abstract class HorizontalOrVerticalLayoutGroup : Behaviour
{
    public float spacing { get; set; }
}

public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
{
    /// <summary>
    /// The engine lays a group out before it draws; the stand-in does it when the host sends Update: each
    /// active child below the one before, spacing apart.
    /// </summary>
    private void Update()
    {
        float y = 0f;
        foreach (var child in transform.children)
        {
            if (!child.gameObject.activeSelf || child is not RectTransform rt) continue;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
            y -= rt.rect.height + spacing;
        }
    }
}

public static class LayoutUtility
{
    /// <summary>No layout elements here, so the preferred height is the rect's own.</summary>
    public static float GetPreferredHeight(RectTransform rect) => rect.rect.height;
}
