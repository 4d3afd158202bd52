using UnityEngine;

/// <summary>
/// The launcher's window.
/// </summary>
public static class WindowManager
{
    /// <summary>
    /// Refreshes the launcher's managers.
    /// </summary>
    public static void CallRefresh()
    {
        KolossusVersionManager.instance.Refresh();
    }

    /// <summary>
    /// Closes the launcher.
    /// </summary>
    public static void CloseConfirmed()
    {
        Application.Quit();
    }
}
