namespace MiviVel;

/// <summary>
/// Where the model lives and how it is reached.
/// </summary>
internal sealed record AgentProfile(
    string Id,
    string Kind,
    string Name,
    string Model,
    string Instructions,
    string? Endpoint = null,
    string? ProtectedKey = null);

/// <summary>
/// The bundled local model runtime: its program and its models folder.
/// </summary>
internal sealed record LocalRuntime(
    string Executable,
    string? ModelsDirectory);
