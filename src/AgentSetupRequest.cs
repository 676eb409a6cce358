/*
 * Immutable positional record grouping six non-nullable strings, including an endpoint and API
 * key.
 */
namespace MiviVel;

internal sealed record AgentSetupRequest(
    string Kind,
    string Name,
    string Model,
    string Instructions,
    string Endpoint,
    string ApiKey);
