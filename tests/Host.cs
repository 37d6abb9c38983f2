using System;
using System.Diagnostics;
using System.IO;

namespace SpellBrigadeElements.Tests;

/// <summary>Runs the host program with the plugin, as a user would: a game folder, typed commands, the printed output.</summary>
internal static class Host
{
    /// <summary>Runs the commands in a fresh game folder (or the given one), with the config file's text if given.</summary>
    public static string Run(string commands, string? config = null, string? game = null)
    {
        game ??= NewGame();
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllText(ConfigPath(game), config);
        }
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = game,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameHost.dll"));
        start.ArgumentList.Add("--game");
        start.ArgumentList.Add(game);
        using var host = Process.Start(start)!;
        var error = host.StandardError.ReadToEndAsync();
        host.StandardInput.Write(commands.Replace("\r", ""));
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        if (!host.WaitForExit(120_000)) host.Kill(true);
        return output + error.Result;
    }

    public static string NewGame() => Directory.CreateTempSubdirectory("sbe-game-").FullName;

    public static string ConfigPath(string game) => Path.Combine(game, "BepInEx", "config", "SpellBrigadeElements.cfg");
}
