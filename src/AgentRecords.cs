namespace MiviVel;

internal sealed record ModelOption(string Id, string Name, string Size, bool Installed, bool Downloadable);

internal sealed record AgentMessage(string Role, string Content);
