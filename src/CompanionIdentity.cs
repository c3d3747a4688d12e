namespace AllaRio.CompanionTraining;

internal static class CompanionIdentity
{
    /// <summary>
    /// Invariant culture keeps the key stable across locales; the trailing dot lets callers append
    /// a field name, e.g. world 5, character 7 gives "AllaRio.Companion.World.5.Character.7.".
    /// </summary>
    internal static string Scope(long world, long character) => "AllaRio.Companion.World." +
        world.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".Character." +
        character.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
    internal static long World => ZNet.instance && ZNet.instance.GetWorld() != null ? ZNet.instance.GetWorldUID() : 0L;
    internal static string Current => Scope(World, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L);
    /// <summary>
    /// False until both a world and a local player with a nonzero id exist, so callers can skip
    /// keys scoped to 0.
    /// </summary>
    internal static bool Ready => World != 0 && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() != 0;
}
