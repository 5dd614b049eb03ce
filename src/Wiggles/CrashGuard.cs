using System.IO;
using System.Linq;
using BoneLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace Wiggles;

// If the game hard-crashes (no MelonLoader log entry, no exception call) while Timeline Colliders
// is loading, the next launch turns off the piece that was loading and writes a crash report,
// so the game can finish loading and play. If that keeps happening, it starts in safe mode.
//
// How it works: a loading.marker file remembers the last thing the mod started (which part).
// In Start() it is written for the part about to start. Once the game has been running with
// a player rig for ~20 seconds (so a late-load crash still counts) the marker is deleted. A
// "playing" marker holds a live "what it is doing right now" status that updates every few
// seconds (which tracked modes are active). If the game closes without a clean quit, the next
// launch sees that marker and reports what it was doing.
internal static class CrashGuard
{
    private static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<bool> SafeMode;
    private static MelonPreferences_Entry<int> Crashes;
    private static MelonPreferences_Entry<string> TurnedOff;
    private static MelonPreferences_Entry<string> LastVersion;
    private static string _marker;
    private static bool _markedGood;
    private static float _inLevelFor;
    private static readonly System.Collections.Generic.HashSet<string> _off = new();

    internal static bool AnyOff => _off.Count > 0;
    internal static bool IsOff(string id) => _off.Contains(id);

    internal static void Start(string version)
    {
        _prefs = MelonPreferences.CreateCategory("IxvaVel");
        SafeMode = _prefs.CreateEntry("SafeMode", false,
            "Safe mode: all Timeline Colliders features off (turns on by itself after 2 crashes while loading)");
        Crashes = _prefs.CreateEntry("CrashesWhileLoading", 0,
            "Launches in a row that crashed while loading (set by Timeline Colliders)");
        TurnedOff = _prefs.CreateEntry("TurnedOffAfterCrash", "",
            "Parts turned off because the game crashed while they started (set by Timeline Colliders)");
        LastVersion = _prefs.CreateEntry("LastVersion", "", "Version that ran last (set by Timeline Colliders)");

        // A new version wipes safe mode, the crash count and the turned-off list, and skips the
        // old build's loading marker, so a crash history from the old build never disables parts
        // of the new one.
        bool updated = LastVersion.Value != version;
        if (updated)
        {
            if (SafeMode.Value || Crashes.Value != 0 || TurnedOff.Value.Length > 0)
                IxvaVel.Log.Msg("Updated to " + version + ": safe mode and crash history cleared.");
            SafeMode.Value = false;
            Crashes.Value = 0;
            TurnedOff.Value = "";
            LastVersion.Value = version;
        }

        // The saved list is joined with '|', so part ids must not contain '|'; RemoveEmptyEntries
        // makes an empty setting yield no parts.
        foreach (var p in TurnedOff.Value.Split('|', System.StringSplitOptions.RemoveEmptyEntries))
            _off.Add(p);

        // Stays null when no loading marker exists; "" means a marker existed without a stage
        // line, which still counts as a loading crash below.
        string doneStage = null;
        try
        {
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "IxvaVel");
            Directory.CreateDirectory(dir);
            _marker = Path.Combine(dir, "loading.marker");
            _playMarker = Path.Combine(dir, "playing.marker");
            // The playing marker only survives if neither CleanExit nor a later launch removed it,
            // so finding it means the last session ended abruptly.
            if (File.Exists(_playMarker))
            {
                var lines = File.ReadAllLines(_playMarker);
                var at = lines.Length > 0 ? lines[0].Trim() : "";
                var doing = lines.Length > 1 ? lines[1].Trim() : "";
                IxvaVel.Log.Warning("The last session ended without quitting normally (crash or closed from the headset menu) at " + at
                    + ", while: " + (doing.Length > 0 ? doing : "playing"));
                Diagnostics.Report("Last Session", "The game closed without quitting normally last time (a crash, or closed from the headset menu) while: "
                    + (doing.Length > 0 ? doing : "playing") + ". If it crashed, send the MelonLoader log of that session (MelonLoader/Logs) to the mod author.");
                // Deleted after reporting so the same session is reported only once.
                File.Delete(_playMarker);
            }
            if (!updated && File.Exists(_marker))
            {
                var lines = File.ReadAllLines(_marker);
                // Line 0 is the timestamp and line 1 the stage, matching the format written by
                // Stage and LateHookStart.
                doneStage = lines.Length > 1 ? lines[1].Trim() : "";
                IxvaVel.Log.Warning("The last launch didn't finish loading (crash?). It was at: "
                                      + (string.IsNullOrEmpty(doneStage) ? "starting" : doneStage));
            }
        }
        catch (System.Exception e)
        {
            IxvaVel.Log.Warning("Crash protection unavailable: " + e.Message);
        }

        // A known module or hook gets turned off alone and does not add to the crash count; only
        // crashes that name no part lead toward safe mode.
        var blame = Blame(doneStage);
        var turnedOn = false;
        if (blame != null)
        {
            _off.Add(blame);
            TurnedOff.Value = string.Join("|", _off);
            Diagnostics.Report("Crash", $"The game crashed last time while Timeline Colliders was starting \"{Friendly(blame)}\". "
                + "That part is now OFF so the game can start; everything else works. "
                + "(Turn it back on: BoneMenu > Timeline Colliders > Turn Everything Back On.) Please send the MelonLoader log to the mod author.");
        }
        else if (doneStage != null)
        {
            // Two unblamed loading crashes in a row (1, then 2) turn safe mode on; MarkGood resets
            // the count once a launch gets far enough.
            Crashes.Value++;
            if (Crashes.Value >= 2 && !SafeMode.Value)
            {
                SafeMode.Value = true;
                turnedOn = true;
                Diagnostics.Report("Safe Mode", "The game crashed while loading twice in a row, so Timeline Colliders started in SAFE MODE (all features off). "
                    + "Turn it off in BoneMenu > Timeline Colliders when you've fixed the cause (old/duplicate mods, BoneLib version).");
            }
            else if (Crashes.Value >= 1)
                Diagnostics.Report("Crash", "The last launch crashed while loading. If it keeps crashing, Safe Mode turns on automatically.");
        }

        // Reports safe mode that is still on from an earlier launch, without repeating the report
        // just made when it turned on this time.
        if (SafeMode.Value && blame == null && !turnedOn)
            Diagnostics.Report("Safe Mode", "Safe Mode is ON: all Timeline Colliders features are off. Turn it off in BoneMenu > Timeline Colliders.");
        if (_off.Count > 0)
            IxvaVel.Log.Warning("Turned off after a crash: " + string.Join(", ", _off.Select(Friendly)));

        // Written before Save so even a crash while saving preferences leaves a marker for the
        // next launch.
        Stage("starting");
        Save();
    }

    // The gap between "starting" and "playing" (everything that loads later: screens, colliders, hooks).
    // The hook being installed is written to the marker so a crash here is blamed on it.
    internal static void LateHookStart(string id)
    {
        if (_marker == null)
            return;
        // Same two-line format as Stage, but it ignores _markedGood, so a hook installed after the
        // startup counted as good still leaves a marker to blame.
        try { File.WriteAllText(_marker, System.DateTime.Now.ToString("o") + "\nhook:" + id + "\n"); }
        catch { }
    }

    // All late hooks installed: before the startup counts as good the marker goes back to "playing",
    // afterwards it is removed again.
    internal static void LateHookDone()
    {
        // Before the good mark, "playing" replaces the hook id so an unrelated later crash is not
        // blamed on the last hook.
        if (!_markedGood)
            Stage("playing");
        else
        {
            // After the good mark, the hook marker is removed so a finished hook is never blamed.
            try { if (_marker != null && File.Exists(_marker)) File.Delete(_marker); } catch { }
        }
    }

    internal static void Stage(string what)
    {
        // Once the startup counts as good, stages are no longer recorded, so the marker cannot
        // come back.
        if (_markedGood || _marker == null)
            return;
        try { File.WriteAllText(_marker, System.DateTime.Now.ToString("o") + "\n" + what + "\n"); }
        catch { /* best effort */ }
    }

    // The "playing" marker holds a live status line, updated every 3 seconds: which
    // mod modes/inputs are active right now. If the game dies without a clean quit (a crash, or
    // the headset "close game" menu option), the next launch reports that status so we know
    // what it was doing. Clean quits just delete the file.
    private static string _playMarker, _lastDoing;
    private static readonly System.Collections.Generic.List<(string Name, System.Func<bool> On)> _doing = new();
    private static string _level;
    private static float _nextDoing;

    internal static void Track(string what, System.Func<bool> on) => _doing.Add((what, on));

    internal static void NoteLevel(string what)
    {
        _level = what;
        // Clearing the last status forces UpdateDoing to rewrite the file with the new level even
        // if the active modes are the same.
        _lastDoing = null;
        if (_playMarker == null)
            return;
        try { File.WriteAllText(_playMarker, System.DateTime.Now.ToString("o") + "\n" + what + "\n"); }
        catch { /* best effort */ }
    }

    internal static void Update()
    {
        if (_markedGood)
        {
            UpdateDoing();
            return;
        }
        // No player rig resets the count, so the 20 seconds must be spent in one level in a row.
        if (Player.Head == null)
        {
            _inLevelFor = 0f;
            return;
        }
        // Count only time with a player rig loaded: crashing on the menu is not a loading crash,
        // but the gap between scenes resets the count so a level switch still gets its own window.
        _inLevelFor += Time.unscaledDeltaTime;
        // Stays un-good while Patches.Pending is true, so late hooks installed after 20 seconds
        // are still covered.
        if (_inLevelFor < 20f || Patches.Pending)
            return;
        MarkGood();
    }

    // Clean exits: no next-launch report for these
    internal static void CleanExit()
    {
        MarkGood();
        try { if (_playMarker != null && File.Exists(_playMarker)) File.Delete(_playMarker); }
        catch { /* best effort */ }
        _lastDoing = null;
    }

    // Keep the playing marker fresh with the current mod status (only when it changes). The level
    // name set at scene load stays in every status line until the next scene.
    private static void UpdateDoing()
    {
        // Runs only after MarkGood, so it never overwrites loading-time crash evidence.
        if (_playMarker == null || UnityEngine.Time.realtimeSinceStartup < _nextDoing)
            return;
        _nextDoing = UnityEngine.Time.realtimeSinceStartup + 3f;
        var active = new System.Collections.Generic.List<string>();
        foreach (var (name, on) in _doing)
        {
            try
            {
                // Each tracked check is guarded alone; one that throws is treated as not active
                // and does not drop the others.
                if (on())
                    active.Add(name);
            }
            catch { /* status only */ }
        }
        var doing = active.Count > 0 ? string.Join(", ", active) : "playing";
        if (_level != null)
            doing += " (" + _level + ")";
        // Writes only when the status changes, to keep disk writes to a minimum; at most one write
        // every 3 seconds.
        if (doing == _lastDoing)
            return;
        _lastDoing = doing;
        try { File.WriteAllText(_playMarker, System.DateTime.Now.ToString("o") + "\n" + doing + "\n"); }
        catch { /* best effort */ }
    }

    private static void MarkGood()
    {
        if (_markedGood)
            return;
        _markedGood = true;
        try { if (_marker != null && File.Exists(_marker)) File.Delete(_marker); }
        catch { /* best effort */ }
        // Save only when the count actually changes, so a clean session does not rewrite the
        // preferences file.
        if (Crashes != null && Crashes.Value != 0)
        {
            Crashes.Value = 0;
            Save();
        }
    }

    private static string Blame(string stage)
    {
        if (string.IsNullOrEmpty(stage)) return null;
        // Ids are stored with their prefix so IsOff can match them exactly.
        if (stage.StartsWith("module:")) return stage;          // crashed while starting that module
        if (stage.StartsWith("hook:")) return stage;            // crashed installing that game hook
        // "after hook:X" means the hook installed but then something after it (registering menu
        // entries, etc.) crashed. Blame the hook: it is the best guess.
        if (stage.StartsWith("after hook:")) return "hook:" + stage.Substring("after hook:".Length);
        return null;
    }

    private static string Friendly(string id) =>
        id.StartsWith("module:") ? id.Substring(7) : id.StartsWith("hook:") ? "game hook " + id.Substring(5) : id;

    internal static void SetSafeMode(bool on)
    {
        SafeMode.Value = on;
        // Turning safe mode off by hand resets the count, so the next crash starts from 1 instead
        // of going straight back into safe mode.
        if (!on) Crashes.Value = 0;
        Save();
    }

    internal static void TurnEverythingBackOn()
    {
        _off.Clear();
        TurnedOff.Value = "";
        SafeMode.Value = false;
        Crashes.Value = 0;
        Save();
    }

    private static void Save()
    {
        try { _prefs.SaveToFile(false); }
        catch { /* best effort */ }
    }
}
