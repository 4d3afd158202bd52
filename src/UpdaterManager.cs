using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Updates a game; disabled while the launcher is.
/// </summary>
public class UpdaterManager : MonoBehaviour
{
    /// <summary>
    /// The drive holding the game's data folder.
    /// </summary>
    public static DriveInfo gameDrive
    {
        get
        {
            string path = Path.GetFullPath(Application.dataPath) + Path.DirectorySeparatorChar;
            return DriveInfo.GetDrives().Where(d => path.StartsWith(d.RootDirectory.FullName.TrimEnd('/', '\\') + Path.DirectorySeparatorChar)).OrderBy(d => d.RootDirectory.FullName.Length).Last();
        }
    }

    public void Initialize()
    {
        enabled = !KolossusVersionManager.launcherDisabled;
    }
}
