using System.Collections.Generic;

namespace SpellBrigadeElements.Core;

/// <summary>The messages by which co-op players tell the host they have the mod too.</summary>
public static class CoopHello
{
    /// <summary>
    /// Every message starts with this prefix, so a peer on a different prefix matches neither hello
    /// nor answer.
    /// </summary>
    public const string Protocol = "E1";
    public const string Hello = Protocol + ";H";

    public static string Answer(bool everyoneHasIt)
        => Protocol + ";A;" + (everyoneHasIt ? "1" : "0");

    public static bool IsHello(string payload) => payload == Hello;

    /// <summary>The host's answer, or null when the payload isn't one.</summary>
    public static bool? ReadAnswer(string payload)
    {
        if (payload == Protocol + ";A;1") return true;
        if (payload == Protocol + ";A;0") return false;
        // Anything else, including an answer under another prefix, reads as no answer.
        return null;
    }

    /// <summary>Whether every player other than the host has said hello.</summary>
    public static bool EveryoneHasIt(IEnumerable<ulong> players, ulong host, ICollection<ulong> saidHello)
    {
        foreach (var player in players)
        {
            // The host is never asked. An empty list, or a host alone, counts as everyone. Hellos
            // from players not listed are ignored.
            if (player != host && !saidHello.Contains(player)) return false;
        }

        return true;
    }
}
