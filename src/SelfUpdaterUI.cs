using UnityEngine;

/// <summary>
/// The self-updater's popup.
/// </summary>
public class SelfUpdaterUI : MonoBehaviour
{
    /// <summary>
    /// What the progress bar shows, in %.
    /// </summary>
    public float downloadPercentage;

    public void Show()
    {
        gameObject.SetActive(true);
    }
}
