namespace MiviVel;

/// <summary>
/// One remembered happening.
/// </summary>
internal sealed record LinkEvent(
    long Id,
    string Kind,
    string Title,
    string? Text,
    System.DateTimeOffset At,
    string? PhoneId);
