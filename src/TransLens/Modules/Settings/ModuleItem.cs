/*
 * Holds a module's identifier, its shown label, and a default flag.
 */
namespace TransLens.Modules.Settings;

public record ModuleItem(string Name, string DisplayName, bool IsDefault);
