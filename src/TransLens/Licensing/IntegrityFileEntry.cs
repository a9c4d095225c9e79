/*
 * One manifest entry: a path relative to the install directory and its expected SHA-256 hex
 * digest.
 */
using System.Text.Json.Serialization;

namespace TransLens.Licensing;

internal sealed class IntegrityFileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;
}
