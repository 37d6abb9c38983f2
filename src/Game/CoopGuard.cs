using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using SpellBrigadeElements.Core;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Earth and Air change what every player sees. In a co-op run they are
/// switched off unless everyone has Elements, and the host decides:
///
///   client → host:  a hello over the named message {MessageName}
///   host → client:  the answer to each hello, saying whether everyone in the
///                   session has Elements (payloads in CoopHello)
/// </summary>
internal static class CoopGuard
{
    /// <summary>
    /// Starts open, so solo play and the moments before any decision show the effects.
    /// </summary>
    private static bool _open = true;             // until this run's guard decides
    private static string _state = "alone";
    public static bool Open => _open;
    public static string State => _state;

    public const string MessageName = "SpellBrigadeElements.Hello";

    /// <summary>
    /// Applies one decision. It is logged when it changes, except while playing
    /// alone.
    /// </summary>
    private static void Set(bool open, string state, string? whyClosed)
    {
        // Only changes are logged, but the values are stored every time.
        if (open != _open || state != _state)
            if (state != "alone")
                ModLog.Info(open ? $"Co-op ({state}): everyone has Elements; Earth and Air are on."
                                 : whyClosed ?? "Co-op: Earth and Air are off.");
        _open = open; _state = state;
    }

    private const ulong ServerClientId = 0UL;     // the host is always id 0
    private const float HelloEvery = 3f;
    private const float CheckEvery = 1f;

    // Both sides: the handler is the same; the side is told by who it was sent to.
    private static CustomMessagingManager.HandleNamedMessageDelegate? _handler;

    /// <summary>The session the handler was registered on.</summary>
    private static System.IntPtr _registeredOn;
    private static readonly HashSet<ulong> SaidHello = new();
    private static bool? _hostAnswer;                             // what the host last said
    private static bool _sentOnce;
    /// <summary>
    /// Starts true to match the default of _open.
    /// </summary>
    private static bool _lastSent = true;                         // the client's decision the host believes
    private static float _nextHello;
    private static float _nextCheck;

    private static void Reset()
    {
        _registeredOn = System.IntPtr.Zero;
        SaidHello.Clear();
        _hostAnswer = null; _sentOnce = false; _lastSent = true; _nextHello = 0; _nextCheck = 0;
    }

    /// <summary>
    /// Each frame: registers the handler on a new session, then the client says hello every
    /// HelloEvery seconds and follows the host's answer, and the host judges every CheckEvery
    /// seconds and tells everyone who said hello when its judgement changes. Leaving a session
    /// resets everything and opens the guard.
    /// </summary>
    public static void Tick()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !(nm.IsServer || nm.IsClient) || nm.CustomMessagingManager == null)
        {
            if (_registeredOn != System.IntPtr.Zero) Reset();
            Set(true, "alone", null);
            return;
        }
        var cmm = nm.CustomMessagingManager;
        if (_registeredOn != cmm.Pointer)
        {
            Reset();
            _handler ??= OnReceived;
            cmm.RegisterNamedMessageHandler(MessageName, _handler);
            _registeredOn = cmm.Pointer;
        }
        float now = Time.unscaledTime;
        if (nm.IsServer)
        {
            if (now < _nextCheck) return;
            _nextCheck = now + CheckEvery;
            var missing = new List<ulong>();
            foreach (var id in PlayerAccess.ClientIds(now))
                if (id != nm.LocalClientId && !SaidHello.Contains(id)) missing.Add(id);
            bool everyone = missing.Count == 0;
            Set(everyone, "host", $"Co-op (host): player(s) {string.Join(", ", missing)} don't have Elements; Earth and Air are off.");
            if (_sentOnce && everyone == _lastSent) return;
            _sentOnce = true;
            _lastSent = everyone;
            foreach (var id in SaidHello) Send(cmm, id, CoopHello.Answer(everyone));
            return;
        }
        if (now >= _nextHello)
        {
            _nextHello = now + HelloEvery;
            Send(cmm, ServerClientId, CoopHello.Hello);
        }
        // No answer yet leaves the guard as it starts: open.
        if (_hostAnswer != null)
            Set(_hostAnswer.Value, "client", "Co-op (client): the host says not everyone has Elements; Earth and Air are off.");
    }

    // Both sides run this: the host answers hellos, the client notes answers.
    private static void Send(CustomMessagingManager cmm, ulong to, string payload)
    {
        try
        {
            // Room for two bytes per char plus spare for the length prefix.
            using var writer = new FastBufferWriter(payload.Length * 2 + 64, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(payload);
            // Sequenced delivery keeps answers in order, so _hostAnswer ends up holding the latest
            // one.
            cmm.SendNamedMessage(MessageName, to, writer, NetworkDelivery.ReliableSequenced);
        }
        catch (System.Exception ex) { ModLog.ErrorThrottled("coop-send", ex, Time.unscaledTime, 10f); }
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload);
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            // On the host, only hellos are handled, and each one is answered to its sender alone.
            if (nm.IsServer)
            {
                if (!CoopHello.IsHello(payload)) return;
                if (SaidHello.Add(sender)) ModLog.Info($"Co-op: player {sender} has Elements.");
                // A zero _nextCheck makes the next periodic check run at once.
                _nextCheck = 0;   // re-judge now
                Send(nm.CustomMessagingManager, sender, CoopHello.Answer(CoopHello.EveryoneHasIt(
                    PlayerAccess.ClientIds(Time.unscaledTime), nm.LocalClientId, SaidHello)));
                return;
            }
            // Only the host's answer counts; messages from any other sender are dropped.
            if (sender != ServerClientId) return;
            bool? hostSays = CoopHello.ReadAnswer(payload);
            // An unreadable answer leaves the previous one in place.
            if (hostSays != null) _hostAnswer = hostSays;
        }
        catch (System.Exception ex) { ModLog.ErrorThrottled("coop-receive", ex, Time.unscaledTime, 10f); }
    }
}
