namespace TransLens.Modules.Startup;

public readonly record struct ApplicationHotKeyBinding(
    int Id,
    ApplicationHotKeyModifiers Modifiers,
    uint VirtualKey,
    ApplicationHotKeyAction Action);

/// <summary>
/// Lists the bindings that could not be registered; empty when all succeeded.
/// </summary>
public sealed record ApplicationHotKeyRegistrationResult(
    IReadOnlyList<ApplicationHotKeyBinding> FailedBindings);
