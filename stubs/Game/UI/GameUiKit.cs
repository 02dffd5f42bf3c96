// Stand-in helpers shared by the game's UI stand-ins: building UI nodes (a GameObject with a
// RectTransform), labels, buttons and canvases as the game's prefabs would hold them.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

internal static class GameUiKit
{
    public static GameObject Node(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name);
        if (!active) go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        return go;
    }

    public static GameObject Canvas(string name, Transform parent, int sortingOrder)
    {
        var go = Node(name, parent);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;
        go.AddComponent<GraphicRaycaster>();
        return go;
    }

    public static void Place(GameObject go, float x, float y, float width, float height)
    {
        var rect = go.GetComponent<RectTransform>();
        if (rect == null) return;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
    }

    public static TextMeshProUGUI Text(string name, Transform parent, string text, float fontSize = 24f)
    {
        var go = Node(name, parent);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = fontSize;
        return label;
    }

    // A button with a label; onClick (when given) is its only listener.
    public static Button Button(string name, Transform parent, string label, UnityAction onClick)
    {
        var go = Node(name, parent);
        go.AddComponent<Image>();
        var button = go.AddComponent<Button>();
        Text("Label", go.transform, label);
        button.onClick = new Button.ButtonClickedEvent();
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    // A flat one-colour texture (map icons and placeholders).
    public static Texture2D Swatch(Color color)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
                texture.SetPixel(x, y, color);
        texture.Apply();
        return texture;
    }
}
