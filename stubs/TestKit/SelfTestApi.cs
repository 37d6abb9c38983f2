// Stand-in for the optional test-kit plugin (SpellBrigadeTestKit), which can't be had here: its
// SelfTestApi takes steps from other plugins (AddStep) and runs them in order as coroutines, and
// the steps report through Mark, Check and Capture. Only the members KitSelfTest invokes by
// reflection, plus Start/Frame/Busy, with which the host's `kit` command runs the steps on its
// frames. Every call prints what it did.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SpellBrigadeTestKit;

public static class SelfTestApi
{
    private sealed class Step
    {
        public string Mod = "";
        public string Name = "";
        public int Order;
        public Func<IEnumerator> Make = null!;
    }

    private static readonly List<Step> Steps = new();

    // The run in progress: the steps left, the step's coroutine stack and what it waits for.
    private static readonly Queue<Step> Pending = new();
    private static readonly Stack<IEnumerator> Running = new();
    private static Step? _current;
    private static float _waitUntil = -1f;
    private static Func<bool>? _waitFor;
    private static int _checks, _failed;

    /// <summary>Registers a step; steps run by order, then in the order they were added.</summary>
    public static void AddStep(string mod, string name, int order, Func<IEnumerator> step)
    {
        Steps.Add(new Step { Mod = mod, Name = name, Order = order, Make = step });
        Console.WriteLine($"[kit] {mod}: step {order} '{name}' registered");
    }

    /// <summary>The kit would take a screenshot here; the stand-in notes the label.</summary>
    public static void Capture(string mod, string label)
        => Console.WriteLine($"[kit] {mod}: capture '{label}'");

    /// <summary>Records a check and hands its result back.</summary>
    public static bool Check(string mod, bool ok, string what)
    {
        _checks++;
        if (!ok) _failed++;
        Console.WriteLine($"[kit] {mod}: {(ok ? "PASS" : "FAIL")} {what}");
        return ok;
    }

    public static void Mark(string mod, string text)
        => Console.WriteLine($"[kit] {mod}: {text}");

    /// <summary>True while a run started with <see cref="Start"/> has steps left.</summary>
    public static bool Busy => _current != null || Pending.Count > 0;

    /// <summary>Starts a run of every registered step, in order.</summary>
    public static void Start()
    {
        Pending.Clear();
        Running.Clear();
        _current = null;
        _checks = _failed = 0;
        var ordered = new List<Step>(Steps);
        // A stable sort: equal orders keep the order they were added in.
        for (int i = 1; i < ordered.Count; i++)
            for (int j = i; j > 0 && ordered[j - 1].Order > ordered[j].Order; j--)
                (ordered[j - 1], ordered[j]) = (ordered[j], ordered[j - 1]);
        foreach (var s in ordered) Pending.Enqueue(s);
        Console.WriteLine($"[kit] run: {ordered.Count} step(s)");
        if (ordered.Count == 0) Console.WriteLine("[kit] run over: no step registered");
    }

    /// <summary>
    /// Called once per frame: resumes the current step when what it waits for is over (a float
    /// waits that many unscaled seconds, a Func&lt;bool&gt; until it is true, null a frame, an
    /// IEnumerable or IEnumerator runs nested), starting the next step when one ends.
    /// </summary>
    public static void Frame()
    {
        if (!Busy) return;
        if (_current == null && !Next()) return;
        if (_waitFor != null)
        {
            bool done;
            try { done = _waitFor(); }
            catch (Exception e) { Fail(e); return; }
            if (!done) return;
            _waitFor = null;
        }
        if (_waitUntil >= 0f)
        {
            if (Time.unscaledTime < _waitUntil) return;
            _waitUntil = -1f;
        }
        Advance();
    }

    private static bool Next()
    {
        if (Pending.Count == 0) return false;
        _current = Pending.Dequeue();
        _waitFor = null;
        _waitUntil = -1f;
        Running.Clear();
        Console.WriteLine($"[kit] step {_current.Order} {_current.Mod}: {_current.Name}");
        try
        {
            var routine = _current.Make();
            if (routine != null) Running.Push(routine);
        }
        catch (Exception e) { Fail(e); return false; }
        return true;
    }

    // Runs the step until it yields something to wait for, or ends.
    private static void Advance()
    {
        while (Running.Count > 0)
        {
            var top = Running.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Fail(e); return; }
            if (!more) { Running.Pop(); continue; }
            switch (top.Current)
            {
                case null:
                    return;   // a frame
                case float seconds:
                    _waitUntil = Time.unscaledTime + seconds;
                    return;
                case int seconds:
                    _waitUntil = Time.unscaledTime + seconds;
                    return;
                case Func<bool> until:
                    _waitFor = until;
                    return;
                case IEnumerator nested:
                    Running.Push(nested);
                    continue;
                case IEnumerable nested when top.Current is not string:
                    Running.Push(nested.GetEnumerator());
                    continue;
                default:
                    return;   // anything else waits a frame
            }
        }
        End(null);
    }

    private static void Fail(Exception e) => End(e);

    private static void End(Exception? error)
    {
        var step = _current!;
        if (error != null)
        {
            // A step ended by an exception counts as a failed check.
            _checks++;
            _failed++;
            Console.WriteLine($"[kit] step {step.Order} {step.Mod}: ended by {error.GetType().Name}: {error.Message}");
        }
        else
            Console.WriteLine($"[kit] step {step.Order} {step.Mod}: done");
        Running.Clear();
        _waitFor = null;
        _waitUntil = -1f;
        _current = null;
        if (Pending.Count == 0)
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[kit] run over: {0} check(s), {1} failed", _checks, _failed));
    }
}
