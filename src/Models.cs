namespace MiviVel;

internal sealed record Command(string Id, string Title, string Group, string Description, Scope Scope = Scope.Basics, bool Agent = false, bool Confirm = false)
{
    /// <summary>
    /// Relies on Scope member order; reordering the enum changes which commands count as routine.
    /// </summary>
    public bool Routine => !Confirm && Scope <= Scope.Active && Id != "power_cancel";
}

internal sealed record CommandResult(string Text);

internal sealed record InputRequest(string Type, int Dx, int Dy, int X, int Y, int Steps, string Text, bool Click);
