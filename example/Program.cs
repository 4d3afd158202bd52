/*
 * Drives the self-updater from a console. It builds the popups and the updater as the scene would
 * and prints every state change. For each argument it runs frames until the updater settles, then
 * prints the state and any open dialog. It then presses the dialog button with that text, or calls
 * the updater method of that name.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using State = KolossusVersionManager.State;

/// <summary>
/// Plays the engine's part: creates the launcher's objects as the scene would, runs frames,
/// and presses each command-line argument in turn as a button of the self-updater (or of the open dialog).
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        bool quit = false;
        // Application.Quit raises quitting, so an action that quits ends the run at the next
        // check.
        Application.quitting += () => quit = true;
        // Created first, because its Awake fills PopupsManager.Dialog, which is read below.
        new GameObject("Popups").AddComponent<PopupsManager>();
        KolossusVersionManager updater = new GameObject("KolossusVersionManager").AddComponent<KolossusVersionManager>();
        updater.updateStateCallback.AddListener(state => Console.WriteLine("State: " + state + (state == State.Error ? " " + updater.errorCode : "")));
        DialogPopup dialog = PopupsManager.Dialog;
        // The appended null gives one more wait and print after the last argument, and then ends
        // the run.
        foreach (string button in args.Append(null))
        {
            // An open dialog stops the wait, because it waits for a button.
            while (!dialog.gameObject.activeSelf && (updater.state == State.Connecting || updater.state == State.Downloading))
            {
                MonoBehaviour.RunFrame();
                Thread.Sleep(10);
            }
            Console.WriteLine("Settled: " + updater.state + ", current " + updater.currentVersion.fullNumber + ", online " + updater.onlineVersion.fullNumber + ", setup " + updater.totalMBytes + " MB");
            if (dialog.gameObject.activeSelf)
                Console.WriteLine("Dialog: " + dialog.text + " [" + string.Join("] [", dialog.buttons.Select(b => b.text)) + "]");
            if (quit || button == null) return;
            // Button text matches ignoring case, so "YES" presses "Yes".
            OptionButton option = dialog.gameObject.activeSelf ? dialog.buttons.FirstOrDefault(b => b.text.Equals(button, StringComparison.OrdinalIgnoreCase)) : null;
            Console.WriteLine("> " + button);
            // With no matching button, the argument must be the exact, case-sensitive name of a
            // public parameterless method of the updater.
            if (option != null) option.action();
            else typeof(KolossusVersionManager).GetMethod(button).Invoke(updater, null);
        }
    }
}
