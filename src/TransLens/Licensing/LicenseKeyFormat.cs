using System.Linq;
using System.Text;

namespace TransLens.Licensing;

public static class LicenseKeyFormat
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const int MinNormalizedLength = 27;

    private const string Prefix = "TL-";

    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var value = input.Trim().ToUpperInvariant();
        if (value.StartsWith(Prefix, System.StringComparison.Ordinal))
        {
            value = value[Prefix.Length..];
        }

        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            var mapped = c switch
            {
                ' ' or '-' => '\0',
                'I' or 'L' => '1',
                'O' => '0',
                _ => c,
            };

            if (mapped != '\0')
                sb.Append(mapped);
        }

        return sb.ToString();
    }

    public static LicenseKeyFormatStatus Validate(string? input)
    {
        var normalized = Normalize(input);

        if (normalized.Length == 0)
        {
            return LicenseKeyFormatStatus.Empty;
        }

        // The character check runs before the length check, so a short key containing a bad
        // character reports InvalidCharacter.
        if (normalized.Any(c => Alphabet.IndexOf(c) < 0))
        {
            return LicenseKeyFormatStatus.InvalidCharacter;
        }

        if (normalized.Length < MinNormalizedLength)
        {
            return LicenseKeyFormatStatus.TooShort;
        }

        var payload = normalized[..^1];
        var expectedCheck = ComputeCheckDigit(payload);
        if (normalized[^1] != expectedCheck)
        {
            return LicenseKeyFormatStatus.ChecksumMismatch;
        }

        return LicenseKeyFormatStatus.Valid;
    }

    public static char ComputeCheckDigit(string normalizedPayload)
    {
        var weight = 2;
        var sum = 0;

        for (var i = normalizedPayload.Length - 1; i >= 0; i--)
        {
            var index = Alphabet.IndexOf(normalizedPayload[i]);
            if (index < 0)
            {
                throw new System.ArgumentException($"Invalid base32 character '{normalizedPayload[i]}'.", nameof(normalizedPayload));
            }

            var product = weight * index;
            // Products go up to 2 × 31 = 62, and splitting into base-32 digits turns 62 into 1 +
            // 30 = 31. Weights alternate 2, 1, 2, 1, starting from the last payload character.
            sum += (product / 32) + (product % 32);
            weight = 3 - weight;
        }

        // The check character brings the total to a multiple of 32. A sum of 70 gives 70 % 32 = 6
        // and index 26, while a sum of 64 gives index (32 - 0) % 32 = 0.
        return Alphabet[(32 - (sum % 32)) % 32];
    }
}
