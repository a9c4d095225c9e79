/*
 * Holds a frame-change action together with the timestamp of the last meaningful change.
 */
namespace TransLens.Modules.Main;

internal readonly record struct NormalPageFrameDecision(
    FrameChangeAction Action,
    long LastMeaningfulChangeTimestamp);
