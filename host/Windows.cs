// The game's windows in the host: UIRoot and UIGame made after the plug-ins load (so the _OnCreate patches are in
// place), the open ones updated each frame, and printed as trees after each window command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace LogisticsHub.Host;

internal static class Windows
{
    public static UIGame Game;
    public static ManualBehaviour Open;   // the window the last command opened (printed by `show window`)

    public static void Create()
    {
        new GameObject("UI Root").AddComponent<UIRoot>();
        Game = UIRoot.instance.uiGame;
        Game._Create();
        Game._Init(GameMain.data);
        Game._Open();
    }

    public static void Update()
    {
        if (Game != null && Game.active) Game._Update();
    }

    // Prints a window's object tree: name, active state, texts, sizes and positions.
    public static void Print(Component w)
    {
        if (w == null) { Console.WriteLine("(no window)"); return; }
        var sb = new StringBuilder();
        Tree(sb, w.transform, 0);
        Console.Write(sb);
    }

    static void Tree(StringBuilder sb, Transform t, int depth)
    {
        sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " [off]");
        if (t is RectTransform rt)
            sb.Append(" size=").Append(F(rt.sizeDelta.x)).Append('x').Append(F(rt.sizeDelta.y))
              .Append(" pos=").Append(F(rt.anchoredPosition.x)).Append(',').Append(F(rt.anchoredPosition.y));
        if (Math.Abs(t.localScale.x - 1f) > 1e-4f) sb.Append(" scale=").Append(F(t.localScale.x));
        Text text = t.GetComponent<Text>();
        if (text != null && !string.IsNullOrEmpty(text.text)) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
        if (text != null && !text.enabled) sb.Append(" [text off]");
        sb.AppendLine();
        for (int i = 0; i < t.childCount; i++) Tree(sb, t.GetChild(i), depth + 1);
    }

    static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}
