// The host program: does what BepInEx and the game do around the plugin. It points BepInEx's paths at
// the game folder, prints the log, loads the test kit and the plugin (finding its [BepInPlugin] class,
// creating it and calling Load), builds the game's content, then plays the game from commands read on
// standard input, one a line (see Commands), running frames of 1/60 s.
//   GameHost [--game DIR] [--no-plugin]
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SpellBrigadeElements;
using SpellBrigadeTestKit;
using Unity.Netcode;
using UnityEngine;

namespace GameHost;

internal static class Program
{
    public const float FrameSeconds = 1f / 60f;

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string game = Directory.GetCurrentDirectory();
        bool loadPlugin = true;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            else if (args[i] == "--no-plugin") loadPlugin = false;
            else
            {
                Console.Error.WriteLine("usage: GameHost [--game DIR] [--no-plugin]");
                return 2;
            }
        }

        Paths.SetGameRootPath(game);
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.CachePath);
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());
        var bepinex = new ManualLogSource("BepInEx");

        // What the host watches: every damage an enemy takes and every message sent.
        EnemyHealthContainer.DamageTaken += OnDamage;
        CustomMessagingManager.Sent += (name, client, payload) => Print($"send {name} to {client}: {payload}");

        // The test kit is another plugin, loaded beside this one.
        try
        {
            var kit = Assembly.Load("SpellBrigadeTestKit");
            bepinex.Log(LogLevel.Message, $"Loading [Test Kit] ({kit.GetName().Name})");
        }
        catch (Exception e) { bepinex.LogWarning("Test kit not loaded: " + e.Message); }

        if (loadPlugin) LoadPlugin(bepinex);
        Content.Game();

        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) continue;
            Print("> " + line);
            Commands.Run(line);
        }
        return 0;
    }

    /// <summary>As BepInEx's chainloader: the [BepInPlugin] class of the plugin's assembly, created and loaded.</summary>
    private static void LoadPlugin(ManualLogSource bepinex)
    {
        try
        {
            var assembly = Assembly.Load("SpellBrigadeElements");
            foreach (var type in assembly.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                bepinex.Log(LogLevel.Message, $"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Load();
                return;
            }
            bepinex.LogError("No [BepInPlugin] class in SpellBrigadeElements.");
        }
        catch (Exception e)
        {
            bepinex.LogError($"Plugin failed to load: {(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e)}");
        }
    }

    /// <summary>One frame: Update then LateUpdate of every active behaviour, then the test kit's coroutine.</summary>
    public static void Frame()
    {
        EngineLoop.RunFrame(FrameSeconds);
        SelfTestApi.Frame();
    }

    public static void Frames(float seconds)
    {
        int n = (int)MathF.Round(seconds / FrameSeconds);
        for (int i = 0; i < n; i++) Frame();
    }

    private static void OnDamage(Enemy enemy, float amount, DamageInfo info)
    {
        string name = enemy == null ? "?" : enemy.gameObject.name;
        string source = DamageSource.Current ?? SourceOf(info);
        var element = info == null ? ElementType.Normal : info.Element;
        Print($"{name} takes {F(amount)} ({(element == ElementType.Normal ? "Normal" : ElementName(element))}, {source})");
        var health = enemy == null || enemy.hitbox == null ? null : enemy.hitbox.HealthContainer;
        if (health != null && health.IsDead) Print($"{name} dies");
    }

    private static string SourceOf(DamageInfo info)
    {
        var spell = info?.TryCast<PlayerSpellDamageInfo>();
        if (spell != null) return spell.Spell.ToString();
        return info?.TryCast<EnemyDamageInfo>() != null ? "enemy" : "-";
    }

    // ------------------------------------------------------------------ output

    public static void Print(string text) => Console.WriteLine(text);

    /// <summary>A number in the invariant culture with up to two decimals: "12", "7.2".</summary>
    public static string F(float v)
    {
        var s = Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    public static string F(Color c) => $"({F(c.r)}, {F(c.g)}, {F(c.b)})";

    /// <summary>An element as players read it: the game's name, or the plugin's for 101–115.</summary>
    public static string ElementName(ElementType e)
    {
        int id = (int)e;
        if (id == 0) return "None";
        if (id >= 101 && id <= 115) return SpellBrigadeElements.Core.NewElements.DisplayName(id);
        return e.ToString();
    }

    /// <summary>Prints each log line as [Level:Source] text (debug lines left out, as BepInEx's console does).</summary>
    private sealed class ConsoleListener : ILogListener
    {
        public LogLevel LogLevelFilter => LogLevel.All & ~LogLevel.Debug;

        public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine($"[{e.Level}:{e.Source?.SourceName}] {e.Data}");

        public void Dispose() { }
    }
}
