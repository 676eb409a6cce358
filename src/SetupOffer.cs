/*
 * Immutable record whose endpoint may be null, with instructions kept only as a flag.
 */
namespace MiviVel;

internal sealed record SetupOffer(
    string Phone,
    string Kind,
    string Name,
    string Model,
    string? Endpoint,
    bool HasInstructions);
