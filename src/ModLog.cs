/*
 * Sends each message to the BepInEx log and, with a timestamp and level tag, to a file of its own.
 * Init must run first: it copies the last session's file aside, finds that session's final STEP
 * line to report a crash, and then truncates the file for this session. Step lines reach only the
 * file, so they are lost if it could not be opened. The Once set and the Throttle table keep their
 * entries for the life of the process.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace SpellBrigadeMonsters;

/// <summary>
/// Logging: BepInEx's log plus our own, plainer file,
/// SpellBrigadeMonsters.log (replaced each session, previous run kept as
/// SpellBrigadeMonsters.prev.log). STEP lines go straight to the file and flush
/// immediately, so after a crash the file ends with the last thing that was happening.
/// </summary>
internal static class ModLog
{
    private static ManualLogSource? _log;
    private static StreamWriter? _file;

    public const string CleanExit = "clean exit";

    public static string FilePath => Path.Combine(Paths.BepInExRootPath, $"{Plugin.Name}.log");

    public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, $"{Plugin.Name}.prev.log");

    /// <summary>Last STEP line of the previous session, if it was not <see cref="CleanExit"/>; otherwise null.</summary>
    public static string? PreviousCrashStep { get; private set; }

    public static void Init(ManualLogSource log)
    {
        _log = log;
        try
        {
            if (File.Exists(FilePath))
            {
                // Copied before the read and before FileMode.Create below truncates the file.
                File.Copy(FilePath, PreviousFilePath, overwrite: true);

                string? lastStep = null;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    // ToFile pads the level to five characters and adds a space, so a STEP line
                    // reads like "12:00:01.234 STEP  Load: config" and yields "Load: config"; the
                    // last match in the file wins.
                    int i = line.IndexOf(" STEP  ", System.StringComparison.Ordinal);
                    if (i >= 0) lastStep = line[(i + " STEP  ".Length)..].Trim();
                }

                // A file with no STEP line, or one ending on CleanExit, leaves PreviousCrashStep
                // null.
                if (lastStep != null && lastStep != CleanExit)
                    PreviousCrashStep = lastStep;
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"Could not read the previous {FilePath}: {ex.Message}");
        }

        try
        {
            // AutoFlush writes each line through at once, and FileShare.ReadWrite lets the file be
            // opened elsewhere while the game runs.
            _file = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            _file.WriteLine($"{Plugin.Name} {Plugin.Version} log, started {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            if (PreviousCrashStep != null)
                _file.WriteLine($"Previous session did not exit cleanly; its last step was: {PreviousCrashStep} (log kept as {Plugin.Name}.prev.log)");
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"Could not open {FilePath}: {ex.Message}");
        }
    }

    public static void Info(string msg) { _log?.LogInfo(msg); ToFile("INFO ", msg); }
    public static void Warn(string msg) { _log?.LogWarning(msg); ToFile("WARN ", msg); }
    public static void Error(string msg) { _log?.LogError(msg); ToFile("ERROR", msg); }
    public static void Debug(string msg) { _log?.LogDebug(msg); ToFile("DEBUG", msg); }

    /// <summary>A breadcrumb: goes straight to the file (flushed) so it survives a crash.</summary>
    public static void Step(string msg) => ToFile("STEP ", msg);

    /// <summary>
    /// The "step:" prefix keeps these keys apart from InfoOnce and WarnOnce keys held in the same
    /// set.
    /// </summary>
    public static void StepOnce(string key, string msg)
    {
        if (Once.Add("step:" + key)) Step(msg);
    }

    public static void InfoOnce(string key, string msg) { if (Once.Add(key)) Info(msg); }
    public static void WarnOnce(string key, string msg) { if (Once.Add(key)) Warn(msg); }

    private static readonly System.Collections.Generic.HashSet<string> Once = new();
    private static readonly System.Collections.Generic.Dictionary<string, float> Throttle = new();

    /// <summary>
    /// A suppressed call does not move the timestamp: with the default 10 s, errors at 5, 12 and
    /// 15.5 s are logged at 5 and 15.5 only.
    /// </summary>
    public static void ErrorThrottled(string key, System.Exception ex, float now, float seconds = 10f)
    {
        if (Throttle.TryGetValue(key, out float last) && now - last < seconds) return;
        Throttle[key] = now;
        Error($"[{key}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    }

    private static void ToFile(string level, string msg)
    {
        if (_file == null) return;
        // Write failures are swallowed so logging never throws into the caller.
        try { lock (_file) _file.WriteLine($"{System.DateTime.Now:HH:mm:ss.fff} {level} {msg}"); }
        catch { }
    }
}
