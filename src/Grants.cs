namespace MiviVel;

/// <summary>
/// What a request needs. The members follow Access's order; Active is an alias of Desktop.
/// </summary>
internal enum Scope { Basics, Desktop, Screen, Camera, Clipboard, Power, Agent, Active = Desktop }

/// <summary>
/// What a paired phone is allowed to do. Everything is off unless it is turned on.
/// </summary>
internal sealed record Access(
    bool Desktop = false,
    bool Screen = false,
    bool Camera = false,
    bool Clipboard = false,
    bool Power = false,
    bool Agent = false)
{
    /// <summary>Basics are always allowed to a paired phone.</summary>
    public bool Allows(Scope scope) => scope switch
    {
        Scope.Basics => true,
        Scope.Desktop => Desktop,
        Scope.Screen => Screen,
        Scope.Camera => Camera,
        Scope.Clipboard => Clipboard,
        Scope.Power => Power,
        Scope.Agent => Agent,
        _ => false
    };
}

/// <summary>
/// One approved phone. Only a digest of its token is stored.
/// </summary>
internal sealed record Phone(string Id,
    string Name,
    string TokenHash,
    System.DateTimeOffset PairedAt,
    long After);
