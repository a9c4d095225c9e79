namespace TransLens.Modules.Capture;

/// <summary>
/// Ticket for one deferred window-capture start request.
/// </summary>
/// <param name="Generation">Capture selection generation carried by the request.</param>
internal readonly record struct DeferredCaptureStartRequest(long Generation);
