using System.Collections.Generic;

namespace SpellBrigadeElements.Game;

/// <summary>
/// Finds the game's player bodies.
///
/// <para>The mod keeps its own table of <see cref="GameplayPlayerIdentity"/> objects, taken from
/// the GameplayPlayerManager's own list and keyed by the client id each of them carries.</para>
/// </summary>
internal static class PlayerAccess
{
    /// <summary>Client id to player body, as last seen.</summary>
    private static readonly Dictionary<ulong, GameplayPlayerIdentity> ByClient = new();

    private static GameplayPlayerIdentity? _local;
    private static float _nextLookup;

    /// <summary>The player this copy controls.</summary>
    public static GameplayPlayerIdentity? Local(float now)
    {
        // A destroyed body is dropped first, so Local never returns a shell.
        if (!Alive(_local)) { _local = null; }
        if (_local == null) { Refresh(now); }
        return _local;
    }

    /// <summary>The body with this client id, or null if there is none yet (or there never will be).</summary>
    public static GameplayPlayerIdentity? Of(ulong client, float now)
    {
        if (ByClient.TryGetValue(client, out GameplayPlayerIdentity? identity))
        {
            if (Alive(identity)) { return identity; }
            ByClient.Remove(client);
        }
        Refresh(now);
        // Refresh may be skipped for half a second, so a client missing now can resolve on a later
        // call.
        return ByClient.TryGetValue(client, out identity) && Alive(identity) ? identity : null;
    }

    /// <summary>True if <paramref name="client"/> is this copy's own player.</summary>
    public static bool IsLocal(ulong client, float now)
    {
        GameplayPlayerIdentity? mine = Local(now);
        return mine != null && mine.OwnerClientId == client;
    }

    /// <summary>Client ids that currently have a body, for a caller that matches graphs by client id.</summary>
    public static IReadOnlyList<ulong> ClientIds(float now)
    {
        // One shared list is refilled on every call, so the returned list changes with the next
        // call and must not be kept.
        Refresh(now);
        LiveIds.Clear();
        foreach (KeyValuePair<ulong, GameplayPlayerIdentity> pair in ByClient) { if (Alive(pair.Value)) { LiveIds.Add(pair.Key); } }
        return LiveIds;
    }

    private static readonly List<ulong> LiveIds = new();

    /// <summary>True while the interop object behind the reference is not the destroyed, unregistered shell.</summary>
    private static bool Alive(GameplayPlayerIdentity? identity)
    {
        try
        {
            // WasCollected is the interop wrapper's check for the destroyed native side; stats is
            // the body's own living state.
            return identity != null && !identity.WasCollected && identity.stats != null;
        }
        catch { return false; }
    }

    /// <summary>Rebuilds the table from the manager's own list, at most twice a second.</summary>
    private static void Refresh(float now)
    {
        // Between lookups, callers see the last table. A lookup at 3.2 s blocks the next one until
        // 3.7 s.
        if (now < _nextLookup) { return; }
        _nextLookup = now + 0.5f;
        ByClient.Clear();
        GameplayPlayerManager? manager = GameplayPlayerManager.Instance;
        if (manager == null) { return; }
        Il2CppSystem.Collections.Generic.List<GameplayPlayerIdentity>? identities = manager.Identities;
        if (identities == null) { return; }
        for (int i = 0; i < identities.Count; i++)
        {
            // An entry of another type casts to null, and Alive then rejects it.
            GameplayPlayerIdentity? identity = identities[i]?.TryCast<GameplayPlayerIdentity>();
            if (!Alive(identity)) { continue; }
            ByClient[identity!.OwnerClientId] = identity;
            // _local is only replaced here, never cleared, so a body seen earlier stays until
            // Alive rejects it.
            if (identity.IsOwner) { _local = identity; }
        }
    }
}
