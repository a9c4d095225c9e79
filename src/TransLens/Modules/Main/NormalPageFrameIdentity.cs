/*
 * A frame identity whose equality compares the wrapped string by value.
 */
namespace TransLens.Modules.Main;

internal readonly record struct NormalPageFrameIdentity(string Value);
