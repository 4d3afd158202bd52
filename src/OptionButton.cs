/*
 * Holds a dialog button's label, colour and action. The label is the localized text of a key.
 */
using System;
using UnityEngine;

/// <summary>
/// A button of a dialog.
/// </summary>
public class OptionButton
{
    public enum TextMode { Normal, FirstToUpper }

    public string text;
    public Color color;
    public Action action;

    public OptionButton(string textKey, Color color, Action action, TextMode textMode)
    {
        text = Localization.getPopup(textKey);
        // The length check keeps an empty text from failing at text[0]; for example, "no" becomes
        // "No".
        if (textMode == TextMode.FirstToUpper && text.Length > 0)
            text = char.ToUpper(text[0]) + text.Substring(1);
        this.color = color;
        this.action = action;
    }
}
