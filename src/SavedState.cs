/*
 * Holds a saved-state record with a blank default, plus an exception carrying a numeric status
 * that defaults to 400.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiviVel;

internal sealed record SavedState(
    Access Access, string Network, Phone[] Phones, LinkEvent[] Events, long Cursor,
    AgentProfile? Agent, bool Paused = false, LocalRuntime? Runtime = null, string? NetworkAddress = null)
{
    /// <summary>
    /// Blank state: all six access flags off, network "auto", no phones or events, cursor zero, no
    /// agent.
    /// </summary>
    public static SavedState Empty => new(new(false, false, false, false, false, false), "auto", [], [], 0, null);
}

internal sealed class LinkError(string message, int status = 400) : Exception(message)
{
    public int Status { get; } = status;
}
