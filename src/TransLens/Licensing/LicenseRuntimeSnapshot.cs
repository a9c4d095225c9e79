namespace TransLens.Licensing;

/// <summary>
/// Process-lifetime snapshot of the license state captured at Generic Host
/// startup. Immutable.
/// </summary>
internal sealed record LicenseRuntimeSnapshot(
    string Token,
    string PublicKeySpki,
    string Fingerprint,
    LicenseStatus StartupStatus,
    DateTimeOffset CapturedAt);
