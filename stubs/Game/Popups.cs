// Stand-in for the game's text box (TextInput, TextReceiver), its popups (UnifiedPopup, YesNoPopup,
// TextEntryPopup) and the windows that can hold the keyboard (Console, Chat, Minimap). Shown by printing;
// the script's `type` and `popup` commands answer them.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_receiver;
    private int m_charLimit;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_receiver != null;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_receiver = sign;
        m_charLimit = charLimit;
        GameHost.Print("textbox: " + Localization.instance.Localize(topic));
    }

    // The typed text replaces the box's text and is confirmed.
    internal void Type(string text)
    {
        TextReceiver receiver = m_receiver;
        m_receiver = null;
        receiver.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public abstract class PopupBase
{
    internal string m_header;
    internal string m_text;
}

public class YesNoPopup : PopupBase
{
    internal readonly Action m_yes;
    internal readonly Action m_no;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool pauseGame = false)
    {
        m_header = localizeText ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

public class TextEntryPopup : PopupBase
{
    internal readonly string m_input;
    internal readonly Action m_cancel;
    internal readonly Func<string, bool> m_validate;
    internal readonly Action<string> m_ok;

    public TextEntryPopup(string header, string text, string inputText, Action cancelCallback, Func<string, bool> validate, Action<string> okCallback, bool localizeText = true)
    {
        m_header = localizeText ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        m_input = inputText;
        m_cancel = cancelCallback;
        m_validate = validate;
        m_ok = okCallback;
    }
}

public static class UnifiedPopup
{
    private static readonly Stack<PopupBase> s_popups = new Stack<PopupBase>();

    internal static PopupBase Top => s_popups.Count > 0 ? s_popups.Peek() : null;

    public static void Push(PopupBase popup)
    {
        s_popups.Push(popup);
        GameHost.Print("popup: " + popup.m_header + " | " + popup.m_text);
    }

    public static void Pop()
    {
        if (s_popups.Count > 0)
        {
            s_popups.Pop();
        }
    }

    public static bool IsVisible() => s_popups.Count > 0;

    // Gives the keyboard to the popup's field; the script types into it directly.
    public static void SetFocus()
    {
    }

    internal static void Clear() => s_popups.Clear();
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public class Minimap : MonoBehaviour
{
    /// <summary>
    /// The game's MapMode also has a Small value between None and Large; this stub leaves it out.
    /// </summary>
    public enum MapMode
    {
        None,
        Large
    }

    public static Minimap instance;
    public MapMode m_mode;
}
