/*
 * Gives each test its own game folder in the temp directory. It copies in the built plug-in
 * folder, and also the kit when asked, and can write a config file first. It then starts the built
 * host DLL through dotnet with --game pointing at that folder and gathers what the process prints
 * into Output. Because each instance has a fresh folder, runs share no log, config or plug-in
 * files unless a test reuses one instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SpellBrigadeMonsters.Tests;

/// <summary>Runs the host program (the start) on a game folder of its own, as a user would.</summary>
internal sealed class HostRun
{
    private static readonly string Root = FindRoot();
    /// <summary>
    /// The host DLL is taken from the same build configuration as the test binaries, judged by
    /// whether their path contains "Release".
    /// </summary>
    private static readonly string Config = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
    public readonly string Game = Path.Combine(Path.GetTempPath(), "sbm-" + Guid.NewGuid().ToString("N"));
    public string Output = "";

    public HostRun(bool kit = false)
    {
        Copy(Path.Combine(Root, "game/BepInEx/plugins/SpellBrigadeMonsters"), Path.Combine(Game, "BepInEx/plugins/SpellBrigadeMonsters"));
        if (kit) Copy(Path.Combine(Root, "game/kit"), Path.Combine(Game, "kit"));
    }

    private static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs/Host"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("repository root not found");
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Only the top-level files are copied, with any existing ones overwritten; subfolders are
        // not copied.
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
    }

    public string PluginFile(string name) => Path.Combine(Game, "BepInEx/plugins/SpellBrigadeMonsters", name);
    public string ConfigFile => Path.Combine(Game, "BepInEx/config/com.zalrifen.spellbrigademonsters.cfg");
    public string Log => File.ReadAllText(Path.Combine(Game, "BepInEx/SpellBrigadeMonsters.log"));

    /// <summary>Settings written before the run, as "Section.Key = value" lines.</summary>
    public HostRun Settings(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Lines are grouped by the text before their first dot: "Urchin.ClusterShards = 20"
        // becomes "[Urchin]" followed by "ClusterShards = 20". A line without a dot throws here.
        File.WriteAllLines(ConfigFile, lines.GroupBy(l => l[..l.IndexOf('.')])
            .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(l => l[(l.IndexOf('.') + 1)..]))));
        return this;
    }

    private Process Start(string args)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, $"stubs/Host/bin/{Config}/net10.0/Host.dll")}\" --game \"{Game}\" {args}")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        return Process.Start(psi)!;
    }

    /// <summary>Runs to the end and returns what it printed.</summary>
    public string Run(string args)
    {
        using var p = Start(args);
        // Standard error is drained in the background while standard output is read, so a full
        // error pipe cannot block the child while this thread waits on output.
        var err = p.StandardError.ReadToEndAsync();
        Output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return Output += err.Result;
    }

    public System.Threading.Tasks.Task<string> RunAsync(string args) => System.Threading.Tasks.Task.Run(() => Run(args));

    /// <summary>Runs until a line contains the text, then kills the process.</summary>
    public void RunAndKillAfter(string args, string text)
    {
        using var p = Start(args);
        string? line;
        while ((line = p.StandardOutput.ReadLine()) != null && !line.Contains(text)) Output += line + "\n";
        p.Kill(true);
        p.WaitForExit();
        Thread.Sleep(100);
    }
}
