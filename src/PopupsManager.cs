using UnityEngine;

/// <summary>
/// Holds the launcher's popups, each on a GameObject of its own, hidden until shown.
/// </summary>
public class PopupsManager : MonoBehaviour
{
    public static SelfUpdaterUI SelfUpdater;
    public static DialogPopup Dialog;
    public static LanguagesPopup Languages;

    void Awake()
    {
        SelfUpdater = new GameObject("SelfUpdater").AddComponent<SelfUpdaterUI>();
        Dialog = new GameObject("Dialog").AddComponent<DialogPopup>();
        Languages = new GameObject("Languages").AddComponent<LanguagesPopup>();
        foreach (MonoBehaviour popup in new MonoBehaviour[] { SelfUpdater, Dialog, Languages })
            popup.gameObject.SetActive(false);
    }
}
