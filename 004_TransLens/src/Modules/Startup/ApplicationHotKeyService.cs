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

/// <summary>The modifier keys of a hot key, as the Win32 MOD_* flags of RegisterHotKey.</summary>
[Flags]
public enum ApplicationHotKeyModifiers
{
}

/// <summary>What a hot key does.</summary>
public enum ApplicationHotKeyAction
{
}
