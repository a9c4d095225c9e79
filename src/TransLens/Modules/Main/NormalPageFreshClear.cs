/*
 * Bundles a source proof, a recognition epoch, a scroll publication lease and commit effects into
 * one immutable value.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TransLens.Modules.Main;

/// <summary>
/// Being a positional record, two instances are equal only when all four components are equal.
/// </summary>
internal sealed record NormalPageFreshClear(
    NormalPageSourceProof SourceProof,
    long RecognitionEpoch,
    NormalPageScrollRecognitionPublicationLease ScrollRecognitionPublication,
    NormalPageRecognitionCommitEffects RecognitionCommitEffects);
