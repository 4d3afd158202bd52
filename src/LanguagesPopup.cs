using UnityEngine;

/// <summary>
/// The language picker.
/// </summary>
public class LanguagesPopup : MonoBehaviour
{
    public void Cancel()
    {
        gameObject.SetActive(false);
    }
}
