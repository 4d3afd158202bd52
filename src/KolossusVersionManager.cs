/*
 * Checks whether the running launcher build is current, then lets the user download and run a
 * newer installer. Initialize starts a coroutine that first fetches a mode flag: a reply starting
 * with anything but '0' sets basicMode to 1, and while basicMode is 1 the check goes straight to a
 * spreadsheet fallback. Otherwise a JSON list is fetched and scanned for the public "Kolossus"
 * entry on platform WIN, with the fallback used on HTTP, network or format failure. Both paths
 * fill the version fields and updateURL, read the installer size with a HEAD request, and call
 * SetStateWithOnlineData to choose a state. Setting state to Downloading makes Update call
 * DownloadUpdate, which streams the installer to disk; Install runs it.
 */
using UnityEngine;
using System;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using SimpleJSON;
using System.IO;
using System.Dynamic;
using System.Linq;

/// <summary>
/// Manages the "self-update" system of the launcher: connecting to the API, determining if
/// an update is needed and downloading it.
/// </summary>
public class KolossusVersionManager : MonoBehaviour
{
    /// <summary>
    /// The current instance of the updater.
    /// </summary>
    public static KolossusVersionManager instance;

    /// <summary>
    /// Set when the current version appears in the unsupVer list with a leading "!"; while true,
    /// updateURL is blanked after parsing, so no installer is offered.
    /// </summary>
    public bool verDis;

    /// <summary>
    /// Static so other components can read it; SetStateWithOnlineData sets it to true for the
    /// Unsupported outcomes and false for Updated and Obsolete.
    /// </summary>
    public static bool launcherDisabled = false;

    /// <summary>
    /// Values used here: -1 before any check, -2 after the mode request failed, 0 for the JSON
    /// server, 1 for the spreadsheet fallback.
    /// </summary>
    public static sbyte basicMode = -1;

    /// <summary>
    /// True once either data path has parsed data and called SetStateWithOnlineData; Start skips
    /// Initialize when it is already set.
    /// </summary>
    public bool checkDone = false;
    /// <summary>
    /// Read by Update: in Connecting or NoConnexion, a true value with isConnected makes it derive
    /// the state from the stored data.
    /// </summary>
    public bool dataDownloaded = false;
    /// <summary>
    /// True while version data is being fetched; Refresh does nothing while it is set.
    /// </summary>
    public bool checking = false;

    #region Variables
    #region Version
    /// <summary>
    /// Replaced in Awake by the value parsed from Application.version.
    /// </summary>
    public Version currentVersion = new Version(0);
    /// <summary>
    /// Version(0) counts as "no online data", and SetStateWithOnlineData then reports Updated.
    /// </summary>
    public Version onlineVersion = new Version(0);
    public Version earliestSupportedVersion = new Version(0);
    /// <summary>
    /// Cleared and refilled by each data path, skipping repeated entries; SetStateWithOnlineData
    /// checks it before any version comparison.
    /// </summary>
    public List<Version> unsupportedVersions = new List<Version>();
    #endregion

    #region Advanced
    /// <summary>
    /// Fired by the downloadPercentage setter only while canClose is false, that is during
    /// Downloading or Downloaded.
    /// </summary>
    public UnityEvent updateDownloadDataCallback;
    #endregion

    #region Connexion
    /// <summary>
    /// Cleared when a request gets no HTTP response (code 0) or fails; Update uses it to move
    /// between NoConnexion and Connecting.
    /// </summary>
    public bool isConnected = true;
    #endregion

    #region Error
    /// <summary>
    /// Error code of the UnityWebRequest used, to display.
    /// </summary>
    public string errorCode = "";
    #endregion

    #region Setup
    /// <summary>
    /// Is it downloading the setup ?
    /// </summary>
    public bool downloadingSetup = false;

    /// <summary>
    /// UnityWebRequest used to download the setup.
    /// </summary>
    public UnityWebRequest downloadUWR;
    /// <summary>
    /// The amount of bytes of the setup downloaded.
    /// </summary>
    public int downloadBytes = 0;

    /// <summary>
    /// Has the setup been downloaded ?
    /// </summary>
    public bool setupDownloaded = false;

    /// <summary>
    /// The name of the setup, for Inno Setup.
    /// </summary>
    public string setupName = "";

    /// <summary>
    /// is the setup encrypted ?
    /// </summary>
    public bool setupEncrypted = false;

    /// <summary>
    /// The starting date of the download.
    /// </summary>
    public DateTime downloadStart;

    /// <summary>
    /// The remaining download time. Determined every frame during the download.
    /// </summary>
    public TimeSpan timeRemaining;
    #endregion

    #region State
    /// <summary>
    /// Flow used here: Connecting, then Updated, Obsolete or Unsupported from the data;
    /// Downloading, then Downloaded or Error from the download; NoConnexion when no response
    /// arrives.
    /// </summary>
    public enum State
    {
        NoConnexion,
        Connecting,
        Updated,
        /// <summary>
        /// A newer online version exists, but the current one is still at or above
        /// earliestSupportedVersion, so the launcher stays enabled.
        /// </summary>
        Obsolete,
        Downloading,
        Downloaded,
        Error,
        /// <summary>
        /// The current version is listed as unsupported or is below earliestSupportedVersion;
        /// launcherDisabled is then true.
        /// </summary>
        Unsupported
    };
    /// <summary>
    /// Real value of the state.
    /// </summary>
    public State _state = State.Connecting;
    /// <summary>
    /// Receives every state assignment made through the state property.
    /// </summary>
    public StateEvent updateStateCallback = new StateEvent();
    /// <summary>
    /// The setter fires updateStateCallback on every assignment, even when the value is unchanged,
    /// so assigning _state directly bypasses the listeners.
    /// </summary>
    public State state { get { return _state; } set { _state = value; updateStateCallback.Invoke(value); } }

    /// <summary>
    /// Unity events with a parameter need a concrete non-generic subclass to appear in the
    /// inspector.
    /// </summary>
    public class StateEvent : UnityEvent<State> { }
    #endregion

    #region URLs
    /// <summary>
    /// The platform is fixed to "WIN", matching the platform value searched for in the JSON reply.
    /// </summary>
    private string versionControl {
        get {
            string platform = "WIN";
            return "https://api.launcher.example/public/kolossus?platform=" + platform + "&game=Kolossus";
        }
    }
    #region Fallback URLs
    /// <summary>
    /// URL checked first to know which mode to use.
    /// </summary>
    private string modeControl {
        // The identifier goes through Decrypt.Destlit before the download link is built; only the
        // first character of the reply is read, to pick the mode.
        get { return Online.GoogleDrive.GetDownloadLink(Decrypt.Destlit("?~Sd.}]CAc7C\u0019Qmajcn[i~\\(kxMZM\u0014qLr")); }
    }
    /// <summary>
    /// Download link of the setup.
    /// </summary>
    public string updateURL;
    /// <summary>
    /// Size of the setup, in bytes.
    /// </summary>
    public int downloadSize = 0;
    #endregion
    #endregion
    #endregion

    #region GUI / Input
    
    /// <summary>
    /// Forwards to the shared updater window, which also holds downloadPercentage.
    /// </summary>
    public SelfUpdaterUI UI {
        get { return PopupsManager.SelfUpdater; }
    }
    /// <summary>
    /// The download progress, in %.
    /// </summary>
    public float downloadPercentage { get { return UI.downloadPercentage; } set { UI.downloadPercentage = value; if (!canClose) updateDownloadDataCallback.Invoke(); } }
    #endregion
    #region Others
    /// <summary>
    /// Rounds to one decimal: 1572864 bytes gives 15728640 / 1048576 = 15, rounded 15, divided by
    /// 10 = 1.5 MB.
    /// </summary>
    public float downloadMBytes { get {
            return Mathf.Round((downloadBytes * 10f) / 1024f / 1024f) / 10f;
        } }
    /// <summary>
    /// The "program to start" at the end of the launcher, AKA the setup.
    /// Stored in the "app" folder next to the game's data folder.
    /// </summary>
    public string fullPath {
        // Depends on setupName, which DownloadUpdate sets from the URL, so it only points at the
        // installer after that call.
        get { return Directory.GetParent(Application.dataPath).FullName + "/app/" + setupName; }
    }
    /// <summary>
    /// The free space available on the game's drive.
    /// </summary>
    public long freeSpace {
        // Compared against downloadSize in DownloadRoutine before anything is written.
        get { return UpdaterManager.gameDrive.AvailableFreeSpace; }
    }
    /// <summary>
    /// Can the window be closed by normal means (cancel button, close button...) ?
    /// </summary>
    public bool canClose {
        // Blocks closing while a download runs or an installer waits to be installed.
        get { return state != State.Downloading && state != State.Downloaded; }
    }

    /// <summary>
    /// Same one-decimal rounding as downloadMBytes, applied to the expected size: 52428800 bytes
    /// gives 50 MB.
    /// </summary>
    public float totalMBytes { get {
            return Mathf.Round((downloadSize * 10f) / 1024f / 1024f) / 10f;
        } }
    #endregion

    #region Methods
    #region API
    /// <summary>
    /// Gets data from the API then writes it in the right variables.
    /// </summary>
    private IEnumerator getOnlineVersionData()
    {
        // Fallback mode skips both the mode request and the JSON server.
        if(KolossusVersionManager.basicMode == 1)
        {
            StartCoroutine(fallbackGetOnlineVersionData());
            yield break;
        }

            downloadPercentage = 0;
        // The mode request decides whether the JSON server is used at all.
        UnityWebRequest req = new UnityWebRequest(modeControl);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SendWebRequest();
        while(!req.isDone) yield return null;

        // Code 0 means no HTTP response reached the client, so it is treated as offline; basicMode
        // -2 records that the mode is still unknown.
        if(req.responseCode == 0)
        {
            isConnected = false;
            dataDownloaded = false;
            Debug.LogError("Error on checking mode: HTTP 0/Assuming no connexion");
            state = State.NoConnexion;
            checking = false;
            KolossusVersionManager.basicMode = -2;
            yield break;
        }
        else if(req.isHttpError)
        {
            isConnected = false;
            dataDownloaded = false;
            // The message pairs the number with the enum name, e.g. "HTTP 404/NotFound".
            errorCode = "HTTP " + req.responseCode + "/" + ((System.Net.HttpStatusCode)req.responseCode).ToString();
            Debug.LogWarning("Error on checking mode: " + errorCode);
            state = State.Error;
            checking = false;
            KolossusVersionManager.basicMode = -2;
            yield break;
        }
        else if(req.isNetworkError)
        {
            isConnected = false;
            dataDownloaded = false;
            errorCode = req.error;
            Debug.LogWarning("Error on checking mode: " + errorCode);
            state = State.Error;
            checking = false;
            KolossusVersionManager.basicMode = -2;
            yield break;
        }
        else
        {
            // Leading and trailing whitespace are dropped; "1" selects fallback mode, while "0" or
            // an empty body selects the JSON server.
            string data = req.downloadHandler.text.Trim();
            if (data.Length >= 1 && data[0] != '0')
            {
                KolossusVersionManager.basicMode = 1;
                // The coroutine ends here without fetching data; with basicMode now 1, the next
                // run of this coroutine goes straight to fallbackGetOnlineVersionData.
                WindowManager.CallRefresh();
                yield break;
            }
            else
            {
                KolossusVersionManager.basicMode = 0;
            }
        }
            // Set only after the mode check passes, so Refresh is blocked during the actual data
            // fetch.
            checking = true;
        UnityWebRequest req2 = new UnityWebRequest(versionControl);
        req2.downloadHandler = new DownloadHandlerBuffer();
        req2.SendWebRequest();
        // Mirrors the request progress (0 to 1) as 0 to 100 on the progress bar.
        while(!req2.isDone) { downloadPercentage = req2.downloadProgress * 100f; yield return null; }

        downloadPercentage = 100;

        string game = "Kolossus";
        // With no response at all there is no fallback attempt; HTTP and network errors below fall
        // back instead.
        if (req2.responseCode == 0)
        {
            isConnected = false;
            dataDownloaded = false;
            Debug.LogError("Error on downloading data from main server (Kolossus) HTTP 0/Assuming no connexion");
            state = State.NoConnexion;
            checking = false;
        }
        else if(req2.isHttpError)
        {
            errorCode = "HTTP " + req2.responseCode + "/" + ((System.Net.HttpStatusCode)req2.responseCode).ToString();
            Debug.LogWarning("Error on downloading data from main server (" + game + ") " + errorCode + "\nUsing fallback server");
            StartCoroutine(fallbackGetOnlineVersionData());
        }
        else if(req2.isNetworkError)
        {
            errorCode = req2.error;
            Debug.LogWarning("Error on downloading data (" + game + ") " + errorCode + "\nUsing fallback server");
            StartCoroutine(fallbackGetOnlineVersionData());
        }
        else
        {
            string CurPlatform = "WIN";

            JSONNode jsn = null;
            // A parse exception is swallowed and leaves jsn null, which is handled as invalid data
            // below.
            try { jsn = SimpleJSON.JSON.Parse(req2.downloadHandler.text).AsArray; } catch (Exception) { }
            bool err = false;
            JSONNode gameNode = null, verNode = null;

            // Placeholder values; both are replaced when a matching platform entry is parsed, and
            // otherwise the fallback path overwrites them.
            onlineVersion = new Version(9999, 9999, 9999, 9999);
            earliestSupportedVersion = new Version(9999, 9999, 9999, 9999);

            if (jsn == null || jsn.AsArray.Count == 0) err = true;
            else foreach (JSONNode n in jsn.AsArray)
            {
                // Malformed entries only set err; the scan goes on, so a later valid entry can
                // still match, and err then only changes the log message.
                if (!n.HasKey("game") || !n.HasKey("access") || !n.HasKey("Versions")) err = true;
                else
                {
                    if (n["Versions"].AsArray.Count == 0) err = true;
                    else if (n["game"].Value == game && n["access"].Value == "PUBLIC")
                    {
                        // Found the public Kolossus entry; its per-platform version list is
                        // scanned next.
                        gameNode = n;
                        foreach (JSONNode n2 in n["Versions"].AsArray)
                        {
                            // Each platform entry needs all five keys; "encrypted" is optional.
                            if (!n2.HasKey("platform") || !n2.HasKey("curVerNum") || !n2.HasKey("earSupVerNum") || !n2.HasKey("unsupVer") || !n2.HasKey("URL")) err = true;
                            else
                            {
                                if (n2["platform"].Value == CurPlatform)
                                {
                                    // If several entries match WIN, the last one wins, since each
                                    // overwrites the fields.
                                    verNode = n2;
                                    this.onlineVersion = Version.CreateFromFullNumber(n2["curVerNum"].Value.Trim());
                                    this.earliestSupportedVersion = Version.CreateFromFullNumber(n2["earSupVerNum"].Value.Trim());
                                    // Missing "encrypted" means false, which makes Install run the
                                    // installer silently.
                                    if (n2.HasKey("encrypted"))
                                        setupEncrypted = n2["encrypted"].AsBool;
                                    else
                                        setupEncrypted = false;
                                    unsupportedVersions.Clear();
                                    foreach (string unsupVer in n2["unsupVer"].Value.Trim().Split(';'))
                                    {
                                        if (!string.IsNullOrWhiteSpace(unsupVer))
                                        {
                                            Version version = Version.CreateFromFullNumber(unsupVer.StartsWith("!") ? unsupVer.Substring(1) : unsupVer);
                                            // The "!" is stripped before parsing, so marked and
                                            // unmarked entries land in the same list.
                                            if (!unsupportedVersions.Contains(version)) unsupportedVersions.Add(version);
                                            if(version == currentVersion && unsupVer.StartsWith("!"))
                                            {
                                                verDis = true;
                                            }
                                        }
                                    }
                                    // A "!" entry for the current version leaves no download link.
                                    if (verDis)
                                    {
                                        updateURL = "";
                                    } else
                                    {
                                        updateURL = n2["URL"].Value.Trim();
                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }

            // No Kolossus entry or no WIN platform entry means the spreadsheet is tried instead.
            if (gameNode == null || verNode == null)
            {
                if (err) Debug.LogWarning("The Kolossus data downloaded from the main server is invalid. Using backup server");
                else Debug.LogWarning("Kolossus build not found on the data downloaded from main server. Using backup server");
                StartCoroutine(fallbackGetOnlineVersionData());
                yield break;
            }
            else
            {
                // "cl.fr" is a marker value: no size request is made, and DownloadUpdate opens a
                // web page for it.
                if (!string.IsNullOrEmpty(updateURL) && updateURL != "cl.fr")
                {
                    UnityWebRequest req3 = new UnityWebRequest(updateURL);
                    // HEAD reads the Content-Length header without downloading the body.
                    req3.method = UnityWebRequest.kHttpVerbHEAD;
                    req3.SendWebRequest();
                    yield return new WaitUntil(() => req3.isDone);
                    if (req3.isHttpError)
                    {
                        // Clearing updateURL makes a later DownloadUpdate reinitialize instead of
                        // downloading.
                        Debug.LogError(game + " size request error: HTTP " + req3.responseCode + "/" + ((System.Net.HttpStatusCode)req3.responseCode).ToString() + " (on url: " + updateURL + ")");
                        this.updateURL = "";
                        this.downloadSize = 0;
                    }
                    else if (req3.isNetworkError)
                    {
                        Debug.LogError(game + " size request error: " + req3.error + " (on url: " + updateURL + ")");
                        this.updateURL = "";
                        this.downloadSize = 0;
                    }
                    else
                    {
                        // If the header is missing or not a number, TryParse leaves downloadSize
                        // at 0; DownloadRoutine then reads it from the download response and skips
                        // the space and completeness checks.
                        int.TryParse(req3.GetResponseHeader("Content-Length"), out downloadSize);
                    }
                }
                else
                {
                    this.downloadSize = 0;
                }

                isConnected = true;
                dataDownloaded = true;
                checkDone = true;
                    checking = false;
                // Passing true shows the updater window, but only for Obsolete and for Unsupported
                // from a too-old version; the other outcomes return before the popup.
                SetStateWithOnlineData(true);
                Debug.Log("### Kolossus data from main server");
            }
        }
    }

    /// <summary>
    /// Backup for getOnlineVersionData(). Gets the data from Google Drive.
    /// </summary>
    private IEnumerator fallbackGetOnlineVersionData()
    {
        // Resets the progress bar, which now tracks the spreadsheet download.
        downloadPercentage = 0;

        checking = true;

        string sheetId = "2AOtI906Toe393N-9Oy4UUtNhxJO4L328p0y9yQm7mqd";
        // The sheet identifier goes through Decrypt.Dealstca with -11 before the link is built;
        // sheet "0" is requested.
        UnityWebRequest req = new UnityWebRequest(Online.GoogleDrive.GetSheetDownloadLink(Decrypt.Dealstca(sheetId, -11).Trim(), "0"));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SendWebRequest();
        while (!req.isDone) { downloadPercentage = req.downloadProgress * 100f; yield return null; }

        // Same error handling as the mode check, but there is no further fallback from here.
        if (req.responseCode == 0)
        {
            isConnected = false;
            dataDownloaded = false;
            Debug.LogError("Error on downloading data (Kolossus) HTTP 0/Assuming no connexion");
            state = State.NoConnexion;
            checking = false;
        }
        else if (req.isHttpError)
        {
            isConnected = false;
            dataDownloaded = false;
            errorCode = "HTTP " + req.responseCode + "/" + ((System.Net.HttpStatusCode)req.responseCode).ToString();
            Debug.LogError("Error on downloading data (Kolossus) " + errorCode);
            state = State.Error;
            checking = false;
        }
        else if (req.isNetworkError)
        {
            isConnected = false;
            dataDownloaded = false;
            errorCode = req.error;
            Debug.LogError("Error on downloading data (Kolossus) " + errorCode);
            state = State.Error;
            checking = false;
        }
        else
        {
            string system = ".win";
            downloadPercentage = 100;

            // Data is laid out with one column per game and row keys ending in ".win".
            CSVReader reader = CSVReader.New(req.downloadHandler.text);
            
            string game = "Kolossus";

            // Without a Kolossus column there is nothing to read, so the check ends in Error.
            if (!reader.GetColumns().Contains(game))
            {
                errorCode = "Can't find correct data";
                state = State.Error;
                checking = false;
                downloadPercentage = 0;
                yield break;
            }
            
                onlineVersion = Version.CreateFromFullNumber(reader.SafeParse("curVerNum" + system, game, "9999.9999.9999.9999", false).Trim().Trim(',').Replace(",", "."));
                earliestSupportedVersion = Version.CreateFromFullNumber(reader.SafeParse("earSupVerNum" + system, game, "9999.9999.9999.9999", false).Trim().Trim(','));
                // bool.Parse needs text such as "True" or "False"; the default passed is "False".
                setupEncrypted = bool.Parse(reader.SafeParse("encrypted" + system, game, false.ToString(), true));
                unsupportedVersions.Clear();
                // The default passed is the current version's number; should it be returned, the
                // current version lands in unsupportedVersions and SetStateWithOnlineData reports
                // Unsupported.
                string[] unsupSplit = reader.SafeParse("unsupVer" + system, game, currentVersion.fullNumber, false).Trim().Split(';');
                foreach (string unsupVer in unsupSplit) 
                {
                    if (!string.IsNullOrEmpty(unsupVer))
                    {
                    // Same "!" handling as the JSON path: stripped before parsing, and it sets
                    // verDis when it marks the current version.
                    Version version = Version.CreateFromFullNumber(unsupVer.StartsWith("!") ? unsupVer.Substring(1) : unsupVer);
                        if (!unsupportedVersions.Contains(version)) unsupportedVersions.Add(version);
                        if (version == currentVersion && unsupVer.StartsWith("!"))
                        {
                            verDis = true;
                        }
                    }
                }
                // Surrounding commas are trimmed off the URL cell, as for the version cells.
                updateURL = reader.SafeParse("URL" + system, game, "", false).Trim().Trim(',');
                if (verDis)
                {
                    updateURL = "";
                }

            // Same size probe as the main path: the "cl.fr" marker and empty URLs skip it.
            if (!string.IsNullOrEmpty(updateURL) && updateURL != "cl.fr")
            {
                UnityWebRequest req3 = new UnityWebRequest(updateURL);
                req3.method = UnityWebRequest.kHttpVerbHEAD;
                req3.SendWebRequest();
                yield return new WaitUntil(() => req3.isDone);
                if (req3.isHttpError)
                {
                    Debug.LogError(game + " size request error: HTTP " + req3.responseCode + "/" + ((System.Net.HttpStatusCode)req3.responseCode).ToString() + " (on url: " + updateURL + ")");
                    this.updateURL = "";
                    this.downloadSize = 0;
                }
                else if (req3.isNetworkError)
                {
                    Debug.LogError(game + " size request error: " + req3.error + " (on url: " + updateURL + ")");
                    this.updateURL = "";
                    this.downloadSize = 0;
                }
                else
                {
                    int.TryParse(req3.GetResponseHeader("Content-Length"), out downloadSize);
                }
            }
            else
            {
                this.downloadSize = 0;
            }

            isConnected = true;
            dataDownloaded = true;
            checkDone = true;
            // With true, the updater window is shown for the Obsolete and too-old Unsupported
            // outcomes.
            SetStateWithOnlineData(true);
        }
        // Reached after the error branches and after success; the missing-column case already
        // cleared it before leaving.
        checking = false;
        Debug.Log("### Kolossus data from fallback server");
    }
    #region HTTP Methods

    /// <summary>
    /// Called by Update while state is Downloading and no download is under way.
    /// </summary>
    private void DownloadUpdate()
    {
        // With no link, the check is restarted and the state is recomputed at once from the stored
        // data, without a popup.
        if (updateURL.Trim() == "")
        {
            Debug.Log("Trying to download an update for the Kolossus Launcher: updateURL is empty");
            Initialize();
            SetStateWithOnlineData(false);
            return;
        }
        // The marker opens the download page in a browser, then cancels, which re-runs the check.
        if (updateURL == "cl.fr")
        {
            Application.OpenURL("http://" + (Localization.language == "fr" ? "www" : "en") + ".fansite.example/ifscl/download.cl");
            ConfirmCancel();
            return;
        }
        // Guards against Update calling this again on later frames.
        if (downloadingSetup)
        {
            Debug.LogWarning("Download called more than once");
            return;
        }
        downloadingSetup = true;
        Debug.Log("Starting download from: " + updateURL + "\nto: memory");
        // Uses the last segment of the URL path: a path of /files/setup.exe gives "setup.exe",
        // with any query string ignored.
        setupName = System.IO.Path.GetFileName(new Uri(updateURL).LocalPath);
        // fullPath reads setupName, so it must be set on the line above first.
        StartCoroutine(DownloadRoutine(updateURL, fullPath));
    }

    /// <summary>
    /// Checks disk space, streams url to path, then sets Downloaded or Error depending on how the
    /// request ended.
    /// </summary>
    public IEnumerator DownloadRoutine(string url, string path)
    {

        Debug.Log("Download size = " + (Round.RoundToDecimals((downloadSize / 1024f / 1024f), 2)) + "MB / free space = " + (Round.RoundToDecimals((freeSpace / 1024f / 1024f), 2)) + "MB");
        // Repeats until the space suffices or the user cancels; an unknown size (0) never enters
        // the loop.
        while (downloadSize > freeSpace)
        {
            int returnFromPopup = 0;
            // The message carries required MB, free MB, missing MB and the volume label on
            // separate lines; closing the dialog counts as trying again.
            PopupsManager.Dialog.Show(DialogPopup.Type.NoFreeSpaceKL, Round.RoundToDecimals((downloadSize / 1024f / 1024f), 2) + "\n" + Round.RoundToDecimals((freeSpace / 1024f / 1024f), 2) + "\n" + Round.RoundToDecimals(((downloadSize - freeSpace) / 1024f / 1024f), 2) + "\n" + UpdaterManager.gameDrive.VolumeLabel, () => { returnFromPopup = 1; },
                new OptionButton("tryAgain", DialogPopup.green, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = 1; }), OptionButton.TextMode.FirstToUpper),
                new OptionButton("cancel", DialogPopup.red, PopupsManager.Dialog.CreateButtonAction(delegate { returnFromPopup = -1; }), OptionButton.TextMode.FirstToUpper));

            // Waits for a button: 1 rechecks the free space, -1 gives up.
            yield return new WaitWhile(() => returnFromPopup == 0);

            if (returnFromPopup == -1)
            {
                Debug.LogError("Not enough space on the disk (required " + downloadSize + ", available " + freeSpace + ")");
                errorCode = Localization.getPopup("notEnoughSpace");
                state = State.Error;
                yield break;
            }
        }

        UnityWebRequest uwr = new UnityWebRequest(url);
        downloadUWR = uwr;
        // The response is written straight to the file at path instead of being held in memory.
        uwr.downloadHandler = new DownloadHandlerFile(path);

        // Stored before sending so that Start deletes the installer on the next launch, whether or
        // not this run completes.
        PlayerPrefs.SetString("SetupDelete", path);

        downloadStart = DateTime.Now;
        uwr.SendWebRequest();

        while (!uwr.isDone)
        {

            // Progress is sampled once per frame while the request runs.
            downloadBytes = (int)uwr.downloadedBytes;
            downloadPercentage = (int)(uwr.downloadProgress * 100);
            // When the HEAD request gave no size, the size is taken from this response's header
            // once it arrives.
            if (downloadSize == 0)
            {
                int.TryParse(uwr.GetResponseHeader("Content-Length"), out downloadSize);
            }
            CalculateRemainingTime();
            yield return null;
        }

        // Waits two seconds before taking the final byte count and progress readings.
        yield return new WaitForSeconds(2f);

        downloadBytes = (int)uwr.downloadedBytes;
        downloadPercentage = (int)(uwr.downloadProgress * 100);
        if (downloadSize == 0)
        {
            int.TryParse(uwr.GetResponseHeader("Content-Length"), out downloadSize);
        }

        Debug.Log("Download finished at: " + downloadPercentage + "% " + (downloadBytes / 1024 / 1024) + "MB (" + downloadBytes + " bytes) / " + (downloadSize / 1024 / 1024) + "MB (" + downloadSize + " bytes) after " + (DateTime.Now - downloadStart).ToHMSString());

        // Code 0 at the end means no response arrived, so the state becomes NoConnexion rather
        // than Error.
        if (uwr.responseCode == 0)
        {
            isConnected = false;
            dataDownloaded = false;
            Debug.LogError("Error on downloading setup (Kolossus) HTTP 0/Assumming disconnexion");
            state = State.NoConnexion;
        }
        else if (uwr.isHttpError)
        {
            errorCode = "HTTP " + uwr.responseCode + "/" + ((System.Net.HttpStatusCode)uwr.responseCode).ToString();
            Debug.LogError("Error on downloading data (Kolossus) " + errorCode);
            state = State.Error;
        }
        else if (uwr.isNetworkError)
        {
            errorCode = uwr.error;
            Debug.LogError("Error on downloading data (Kolossus) " + errorCode);
            state = State.Error;
        }
        else if (downloadBytes != downloadSize && downloadSize != 0)
        {
            // A byte count that differs from the expected size fails: 1000 of 1200 bytes is an
            // Error; the check is skipped when the size is unknown.
            PopupsManager.Dialog.Show(DialogPopup.Type.Info, "downloadIncomplete");
            errorCode = Localization.getUpdaterManager("dlErrIncomplete");
            Debug.LogError("Error on downloading data (Kolossus) " + Localization.getUpdaterManager("dlErrIncomplete", "en"));
            state = State.Error;
        }
        else
        {
            Debug.Log("Download completed");
            downloadPercentage = 100;
            state = State.Downloaded;
                Debug.Log("Downloading finished: bytes written: " + (downloadBytes / 1024 / 1024) + "MB (" + downloadBytes + " bytes) / " + (downloadSize / 1024 / 1024) + "MB (" + downloadSize + " bytes)");
            // Cleared only on success; on the error paths it stays true until Initialize resets
            // it.
            downloadingSetup = false;
            setupDownloaded = true;
        }
    }
    #endregion

    #endregion

    #region General methods
    /// <summary>
    /// Recalculates the remaining time of the download.
    /// </summary>
    public void CalculateRemainingTime()
    {
        // No estimate below 10% progress; above it, 30 s elapsed for 20 MB of 100 MB gives 30 ×
        // 100 / 20 − 30 = 120 s left.
        if (downloadPercentage > 10)
        {
            double seconds = (DateTime.Now - downloadStart).TotalSeconds; //seconds passed
            double secondsRem = (seconds * downloadSize / downloadBytes) - seconds; //so we have to calculate with the apparent speed
            timeRemaining = TimeSpan.FromSeconds(secondsRem); //the remaining time is in seconds
        }
        else timeRemaining = default(TimeSpan);
    }
    /// <summary>
    /// Installs the setup, in normal Inno Setup mode (if setup is encrypted) or in Silent mode.
    /// </summary>
    public void Install()
    {
        string lang = Localization.language.ToLower();
        // Arguments are e.g. "/SP- /SILENT /NORESTART /LANG=fr"; an encrypted installer omits
        // /SILENT so its own window is shown.
        System.Diagnostics.Process.Start(fullPath, "/SP- " + (setupEncrypted == true ? "" : "/SILENT ") + "/NORESTART /LANG=" + lang);

        // The launcher closes once the installer process has been started.
        WindowManager.CloseConfirmed();
    }
    #endregion

    #region Unity methods
    void Awake()
    {
        // Sets the static instance before any Start runs.
        instance = this;
        currentVersion = Version.CreateFromFullNumber(Application.version);
    }
    void Start()
    {
        // Skips a new check if one has already completed.
        if (!checkDone)
            Initialize();
        
        // Removes an installer left from an earlier run; the key is kept if deleting throws, so
        // another try happens on the next launch.
        if(PlayerPrefs.HasKey("SetupDelete"))
        {
            try
            {
                File.Delete(PlayerPrefs.GetString("SetupDelete"));
                PlayerPrefs.DeleteKey("SetupDelete");
            } catch(Exception e)
            {
                Debug.Log("Couldn't delete an installer previously created: " + PlayerPrefs.GetString("SetupDelete") + "\n" + e.Message);
            }
        }
    }
    public void Initialize()
    {
        // Stops running coroutines first so an older check or download cannot overwrite the fields
        // reset below.
        StopAllCoroutines();
        checkDone = dataDownloaded = false;
        if (downloadUWR != null)
            downloadUWR.Abort();
        downloadingSetup = setupDownloaded = false;
        downloadBytes = 0;
        isConnected = true;
        // Set before the coroutine starts so the Update state machine waits in Connecting.
        state = State.Connecting;
        this.StartCoroutine(getOnlineVersionData());
    }
    public void Refresh()
    {
        // Ignored during a data fetch or a download, so neither gets restarted.
        if(!checking && state != State.Downloading)
            Initialize();
    }

    private void Update()
    {
        // Forces the progress bar to 0 or 100 to match states with no progress of their own.
        if (downloadPercentage != 0 && (state == State.NoConnexion || state == State.Connecting || state == State.Obsolete || state == State.Unsupported))
        {
            downloadPercentage = 0;
        }
        else if (downloadPercentage != 100 && state == State.Updated)
        {
            downloadPercentage = 100;
        }
        else if (downloadPercentage != 0 && state == State.Error)
        {
            downloadPercentage = 0;
        }
        else if (downloadPercentage != 100 && state == State.Downloaded)
        {
            downloadPercentage = 100;
        }
        switch (state)
        {
            case State.NoConnexion:
                // Once the connection is back, goes to Connecting if no data is stored yet, or
                // derives the state from the stored data.
                if (isConnected)
                {
                    if (!dataDownloaded)
                    {
                        state = State.Connecting;
                        return;
                    }
                    SetStateWithOnlineData();
                }
                break;
            case State.Connecting:
                // Leaves Connecting as soon as a request reports no connection, or once data has
                // arrived.
                if (!isConnected)
                {
                    state = State.NoConnexion;
                    return;
                }
                if (dataDownloaded)
                {
                    SetStateWithOnlineData();
                    return;
                }
                break;
            case State.Downloading:
                // Starts the download on the first frame after StartDownload sets the state.
                if (!downloadingSetup)
                    DownloadUpdate();
                break;
        }
    }
    #endregion

    #region State methods

    /// <summary>
    /// Sets the correct state with the data downloaded.
    /// </summary>
    public void SetStateWithOnlineData(bool showPopup = false)
    {
        // The explicit unsupported list is checked first, so a listed version is Unsupported even
        // if it is the newest.
        if (unsupportedVersions.Contains(currentVersion))
        {
            launcherDisabled = true;
            foreach (UpdaterManager manager in FindObjectsOfType<UpdaterManager>())
                manager.Initialize();
            state = State.Unsupported;
            return;
        }
        else if (onlineVersion <= currentVersion || onlineVersion == new Version(0))
        {
            launcherDisabled = false;
            state = State.Updated;
            return;
        }
        else if (earliestSupportedVersion <= currentVersion)
        {
            // Current 1.1, online 1.2, earliest supported 1.0 gives Obsolete: an update is
            // offered, not forced.
            launcherDisabled = false;
            state = State.Obsolete;
        }
        else
        {
            // Current below earliest supported: UpdaterManager instances are re-initialized after
            // launcherDisabled is set, so they see the new value.
            launcherDisabled = true;
            foreach (UpdaterManager manager in FindObjectsOfType<UpdaterManager>())
                manager.Initialize();
            state = State.Unsupported;
        }
        if(showPopup)
        {
            // Reached only for Obsolete and the too-old Unsupported case; the other branches
            // return earlier.
            UI.Show();
        }
    }
    #endregion

    #region UI methods
    public void SafePopup(string msg)
    {
        // Closes an open languages popup first so the dialog is not shown on top of it.
        if (PopupsManager.Languages.gameObject.activeSelf)
        {
            PopupsManager.Languages.Cancel();
        }
                
        PopupsManager.Dialog.Show(DialogPopup.Type.Info, msg);
    }
    public static void UpdateKolossus()
    {
        // The page subdomain follows the interface language: "www" for French, "en" otherwise.
        Application.OpenURL("http://"+ (Localization.language == "fr" ? "www" : "en") + ".fansite.example/ifscl/download.cl");
    }
    public void UpdateTranslations()
    {
        // Recomputes the state from the stored data without showing a popup.
        SetStateWithOnlineData();
    }
    public void UpdateInternet()
    {
        WindowManager.CallRefresh();
    }
    public void StartDownload()
    {
        // Goes through the setter; Update then calls DownloadUpdate on the next frame.
        this.state = State.Downloading;
    }
    public void CancelDownload()
    {
        // Only asks for confirmation; ConfirmCancel does the actual cancelling.
        PopupsManager.Dialog.Show(DialogPopup.Type.CancelDownload, ConfirmCancel);
    }
    public void ConfirmCancel()
    {
        // Aborts the request before the coroutines stop, and Initialize then restarts the version
        // check.
        if (downloadUWR != null)
            downloadUWR.Abort();
        StopAllCoroutines();
        Initialize();
    }
    #endregion
    #endregion
}
