using System;
using UnityEngine;

/// <summary>
/// A message with buttons.
/// </summary>
public class DialogPopup : MonoBehaviour
{
    public enum Type { Info, NoFreeSpaceKL, CancelDownload }

    public static Color green = new Color(0.2f, 0.7f, 0.3f);
    public static Color red = new Color(0.8f, 0.2f, 0.2f);

    /// <summary>
    /// The text shown.
    /// </summary>
    public string text;
    public OptionButton[] buttons;
    /// <summary>
    /// Runs when the dialog is closed without a button.
    /// </summary>
    public Action onClose;

    /// <summary>
    /// Shows the text of a key, with one button that closes it.
    /// </summary>
    public void Show(Type type, string key)
    {
        Show(type, key, null, new OptionButton("ok", green, CreateButtonAction(null), OptionButton.TextMode.FirstToUpper));
    }
    /// <summary>
    /// Asks to confirm: yes runs <paramref name="onConfirm"/>, no only closes.
    /// </summary>
    public void Show(Type type, Action onConfirm)
    {
        Show(type, "", null,
            new OptionButton("yes", green, CreateButtonAction(onConfirm), OptionButton.TextMode.FirstToUpper),
            new OptionButton("no", red, CreateButtonAction(null), OptionButton.TextMode.FirstToUpper));
    }
    /// <summary>
    /// Shows the type's text filled with the lines of <paramref name="values"/> (for Info, the text of that key).
    /// </summary>
    public void Show(Type type, string values, Action onClose, params OptionButton[] buttons)
    {
        text = type == Type.Info ? Localization.getPopup(values) : string.Format(Localization.getPopup(type.ToString()), values.Split('\n'));
        this.onClose = onClose;
        this.buttons = buttons;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// The action that a button runs: it closes the dialog, then runs <paramref name="action"/>.
    /// </summary>
    public Action CreateButtonAction(Action action)
    {
        return () => { gameObject.SetActive(false); if (action != null) action(); };
    }

    public void Close()
    {
        gameObject.SetActive(false);
        if (onClose != null) onClose();
    }
}
