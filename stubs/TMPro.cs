// Stand-in for TextMesh Pro (TMPro), which this machine lacks: a UI text with its color. Nothing is drawn.
using UnityEngine;

namespace TMPro;

public class TextMeshProUGUI : Behaviour
{
    public string text { get; set; } = "";
    public Color color { get; set; } = Color.white;
}
