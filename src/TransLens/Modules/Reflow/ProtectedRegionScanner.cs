/*
 * Finds the spans of a text that must pass through translation unchanged and returns them as
 * sorted, merged [Start, End) ranges. It also reports failure when the text holds a shape it will
 * not classify. The spans include code fences, quoted paths, e-mail addresses, URLs, IP literals,
 * Unix, Windows and UNC paths, bare domains, call expressions, some parenthetical glosses and
 * number runs. TryScan walks the string once and tries its matchers in a fixed order: a matcher
 * answering None lets later checks try, Protected records a range and jumps past it, and Unsafe
 * aborts the whole scan. Every range goes through AddRegion into a raw list, and resource ranges
 * also go into a second list that ValidateResourceRegions checks after the walk. The raw ranges
 * are then sorted and merged under RegionCap, and three post-checks fail the scan if call
 * parentheses, code punctuation or URL and e-mail markers remain outside every range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TransLens.Modules.Reflow;

/// <summary>
/// Rejects or returns inert Immutable Text before translation. Any lexical shape
/// not handled here is deliberately unsupported rather than guessed.
/// </summary>
public static class ProtectedRegionScanner
{
    /// <summary>
    /// Upper bound, in UTF-16 code units, on a single recorded range, a merged range, a path body
    /// and the look-ahead of call and generic-argument scans; exceeding it fails the scan instead
    /// of truncating.
    /// </summary>
    private const int RegionCap = 600;

    /// <summary>
    /// Returns true with the ranges only when the walk and all post-checks succeed. Every false
    /// return leaves regions empty, because it is set to the empty array first and assigned the
    /// merged list only on the final success path.
    /// </summary>
    public static bool TryScan(
        string text,
        out IReadOnlyList<(int Start, int End)> regions)
    {
        regions = Array.Empty<(int, int)>();
        // Null or empty input has nothing to protect and succeeds with no ranges.
        if (string.IsNullOrEmpty(text)) return true;

        // raw collects every protected range in scan order; resourceRaw collects only those added
        // through AddResource (addresses, URLs, paths, domains, IPs), which get the stricter
        // boundary checks after the walk.
        var raw = new List<(int Start, int End)>();
        var resourceRaw = new List<(int Start, int End)>();

        // Each iteration records a range and jumps to its end, skips a token, or advances by at
        // least one character, so the walk always terminates.
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];

            // Characters outside the Basic Multilingual Plane are handled first, as whole runes,
            // before any BMP-only matcher sees half of a surrogate pair.
            if (Rune.TryGetRuneAt(text, i, out var rune) && rune.Utf16SequenceLength == 2)
            {
                // A letter or digit rune starts a run that extends over further letters, digits,
                // '-' and combining marks, possibly spanning many surrogate pairs.
                if (Rune.IsLetter(rune) || Rune.IsDigit(rune))
                {
                    var runEnd = i + rune.Utf16SequenceLength;
                    while (runEnd < text.Length && Rune.TryGetRuneAt(text, runEnd, out var next))
                    {
                        var category = Rune.GetUnicodeCategory(next);
                        if (!Rune.IsLetter(next) && !Rune.IsDigit(next) && next.Value != '-' &&
                            category is not (UnicodeCategory.NonSpacingMark or
                                UnicodeCategory.SpacingCombiningMark or
                                UnicodeCategory.EnclosingMark))
                        {
                            break;
                        }
                        runEnd += next.Utf16SequenceLength;
                    }
                    // If that run is followed directly by '.', '/', '@' or '\', the text continues
                    // like a host, path or address made of supplementary characters, and the scan
                    // fails instead of matching it.
                    if (runEnd < text.Length && text[runEnd] is '.' or '/' or '@' or '\\')
                        return false;
                }
                // Only the first rune is stepped over; the following characters of the run are
                // examined again on later iterations.
                i += rune.Utf16SequenceLength;
                continue;
            }

            // E-mail matching starts at a '"' (quoted local part) or at a local-part character
            // that begins a word; a None result lets the quote and path checks below examine the
            // same position.
            if (c == '"' || IsEmailStart(text, i))
            {
                var emailMatch = MatchEmail(text, i, out var emailEnd);
                if (emailMatch == MatchState.Protected)
                {
                    if (!AddResource(i, emailEnd))
                        return false;
                    i = emailEnd;
                    continue;
                }
                if (emailMatch == MatchState.Unsafe)
                    return false;
            }

            // A backtick glued to a preceding identifier character, ')', '.', ']' or '_' fails the
            // scan instead of being taken as a code fence.
            if (c == '`')
            {
                if (i > 0 && (char.IsLetterOrDigit(text[i - 1]) ||
                    text[i - 1] is ')' or '.' or ']' or '_'))
                {
                    return false;
                }
                // The fence is the whole backtick run and FindFenceClose needs a run of exactly
                // the same length on the same line; for "``a`b``" the single backtick is skipped
                // and the range covers all seven characters.
                var fenceLen = CountRun(text, i, '`');
                var fenceClose = FindFenceClose(text, i + fenceLen, fenceLen);
                // An unclosed fence, or one cut by a line break, fails the scan.
                if (fenceClose < 0)
                    return false;
                if (!AddRegion(i, fenceClose + fenceLen))
                    return false;
                i = fenceClose + fenceLen;
                continue;
            }

            // Straight double and single quotes close with themselves; the left curly double and
            // single quotes close with their right-hand forms.
            if (c is '"' or '\'' or '‘' or '“')
            {
                char close = c switch
                {
                    '"' => '"',
                    '“' => '”',
                    '\'' => '\'',
                    _ => '’'
                };
                // A closed quote is protected, quotes included, only when its body looks like a
                // path; an unclosed quote whose remainder looks like a path fails the scan.
                var quoteClose = FindQuoteClose(text, i + 1, close);
                if (quoteClose < 0 && LooksLikeQuotedPath(text, i + 1, text.Length))
                    return false;
                if (quoteClose > 0 && LooksLikeQuotedPath(text, i + 1, quoteClose))
                {
                    if (!AddResource(i, quoteClose + 1))
                        return false;
                    i = quoteClose + 1;
                }
                else
                {
                    // A quote that is not a path only steps over the opening mark, so its contents
                    // are scanned like ordinary text.
                    i++;
                }
                continue;
            }

            // Bracketed IPv6 literal with optional port and tail, such as "[::1]:8080/x"; None
            // lets '[' fall through to the other checks.
            if (c == '[' && LooksLikeBracketedIpv6Start(text, i))
            {
                var ipv6Match = MatchBracketedIpv6Resource(text, i, out var ipv6End);
                if (ipv6Match == MatchState.Protected)
                {
                    if (!AddResource(i, ipv6End))
                        return false;
                    i = ipv6End;
                    continue;
                }
                if (ipv6Match == MatchState.Unsafe)
                    return false;
            }

            // The range starts at i so it includes the "/", "//", "./", "~/" or "../" prefix,
            // while MatchPathBody starts at the first segment after it.
            if (TryGetUnixPathSegmentStart(text, i, out var segmentStart))
            {
                var pathMatch = MatchPathBody(text, segmentStart, '/', out var pathEnd);
                if (pathMatch == MatchState.Protected)
                {
                    if (!AddResource(i, pathEnd))
                        return false;
                    i = pathEnd;
                    continue;
                }
                if (pathMatch == MatchState.Unsafe)
                    return false;
            }

            // Relative paths such as "docs/readme.md". When the first segment holds a domain
            // separator, as in "example.com/x", path matching is skipped so the URL and domain
            // matchers further down can take it.
            if (TryGetRelativeUnixPath(text, i))
            {
                // A relative path led by a non-ASCII character is only allowed to continue when
                // its first segment holds a domain separator, leaving it to the international
                // domain check; otherwise the scan fails.
                if (text[i] > 127)
                {
                    if (!FirstPathSegmentContainsDomainSeparator(text, i))
                        return false;
                }
                else if (!FirstPathSegmentContainsDomainSeparator(text, i))
                {
                    var pathMatch = MatchPathBody(text, i, '/', out var pathEnd);
                    if (pathMatch == MatchState.Protected)
                    {
                        if (!AddResource(i, pathEnd))
                            return false;
                        i = pathEnd;
                        continue;
                    }
                    if (pathMatch == MatchState.Unsafe)
                        return false;
                }
            }

            // UNC path "\\server\share"; the body starts after the two backslashes and uses '\'
            // (and also '/') as separator.
            if (c == '\\' && i + 1 < text.Length && text[i + 1] == '\\')
            {
                var uncMatch = MatchPathBody(text, i + 2, '\\', out var uncEnd);
                if (uncMatch == MatchState.Protected)
                {
                    if (!AddResource(i, uncEnd))
                        return false;
                    i = uncEnd;
                    continue;
                }
                if (uncMatch == MatchState.Unsafe)
                    return false;

                // When no UNC path matched, both backslashes are stepped over together so the
                // second is not read as a new start.
                i += 2;
                continue;
            }

            // Host names that begin with a non-ASCII letter, digit or mark, such as "例え.jp", are
            // parsed with international labels from the start.
            if (IsExtendedDomainStart(text, i) &&
                TryMatchBareDomain(text, i, out var internationalEnd, out _, true))
            {
                if (!AddResource(i, internationalEnd))
                    return false;
                i = internationalEnd;
                continue;
            }

            // Any other character that is neither an ASCII letter, digit nor '_' is plain text.
            if (!char.IsAsciiLetterOrDigit(c) && c != '_')
            {
                i++;
                continue;
            }

            // A position inside an ASCII token (after a letter, digit, '+', '-', '.' or '_') never
            // starts the matchers below; the rest of the token is skipped, so "ab.cd" is not
            // re-matched from "cd".
            var continuesToken = i > 0 && (char.IsAsciiLetterOrDigit(text[i - 1]) ||
                text[i - 1] is '+' or '-' or '.' or '_');
            if (continuesToken)
            {
                i = SkipAsciiToken(text, i);
                continue;
            }

            if (char.IsAsciiLetter(c))
            {
                var schemeMatch = MatchSchemeUrl(text, i, out var schemeEnd);
                if (schemeMatch == MatchState.Protected)
                {
                    if (!AddResource(i, schemeEnd))
                        return false;
                    i = schemeEnd;
                    continue;
                }
                if (schemeMatch == MatchState.Unsafe)
                    return false;
            }

            // Windows drive paths such as "C:\dir" or "C:/dir"; the character after the colon is
            // passed as the separator.
            if (char.IsAsciiLetter(c) && i + 2 < text.Length &&
                text[i + 1] == ':' &&
                (text[i + 2] == '/' || text[i + 2] == '\\'))
            {
                var pathMatch = MatchPathBody(text, i + 3, text[i + 2], out var pathEnd);
                if (pathMatch == MatchState.Protected)
                {
                    if (!AddResource(i, pathEnd))
                        return false;
                    i = pathEnd;
                    continue;
                }
                if (pathMatch == MatchState.Unsafe)
                    return false;

                // A drive-like token whose body did not match is skipped as a whole.
                i = SkipAsciiToken(text, i);
                continue;
            }

            if (TryGetRelativeUnixPath(text, i) &&
                !FirstPathSegmentContainsDomainSeparator(text, i))
            {
                var pathMatch = MatchPathBody(text, i, '/', out var pathEnd);
                if (pathMatch == MatchState.Protected)
                {
                    if (!AddResource(i, pathEnd))
                        return false;
                    i = pathEnd;
                    continue;
                }
                if (pathMatch == MatchState.Unsafe)
                    return false;
            }

            // MatchCallOrDomain sorts an identifier into a parenthetical gloss, a call expression,
            // a bare domain or nothing.
            if (char.IsAsciiLetter(c) || c == '_')
            {
                var callMatch = MatchCallOrDomain(text, i, out var callStart,
                    out var callEnd);

                switch (callMatch)
                {
                    // For a gloss only the "(…)" part from callStart is recorded; the word before
                    // it stays translatable.
                    case MatchState.NaturalLanguageParenthetical:
                        if (!AddRegion(callStart, callEnd))
                            return false;
                        i = callEnd;
                        continue;

                    // A Protected range containing '(' is a call and must also pass
                    // HasUnsupportedCallPrefix; one without '(' is a bare domain and is recorded
                    // as a resource.
                    case MatchState.Protected:
                        var range = text.AsSpan(i, callEnd - i);
                        bool isCall = range.IndexOf('(') >= 0;

                        if (isCall)
                        {
                            if (!AddRegion(i, callEnd, true))
                                return false;
                        }
                        else
                        {
                            if (!AddResource(i, callEnd))
                                return false;
                        }
                        i = callEnd;
                        continue;

                    case MatchState.Unsafe:
                        return false;
                }

                // On None, jump past whatever MatchCallOrDomain consumed, or past the ASCII token
                // if it consumed nothing.
                i = callEnd > i ? callEnd : SkipAsciiToken(text, i);
                continue;
            }

            // Dotted-quad IPv4 addresses with optional port and tail.
            if (char.IsAsciiDigit(c))
            {
                var ipv4Match = MatchIpv4Resource(text, i, out var ipv4End);
                if (ipv4Match == MatchState.Protected)
                {
                    if (!AddResource(i, ipv4End))
                        return false;
                    i = ipv4End;
                    continue;
                }
                if (ipv4Match == MatchState.Unsafe)
                    return false;
            }

            // Domains whose first label starts with a digit, such as "3com.example".
            if (char.IsAsciiDigit(c))
            {
                var domainMatch = TryMatchBareDomain(text, i, out var domainEnd, out var domainUnsafe);
                if (domainUnsafe)
                    return false;
                if (domainMatch)
                {
                    if (!AddResource(i, domainEnd))
                        return false;
                    i = domainEnd;
                    continue;
                }
            }

            var numEnd = MatchNumberRun(text, i);
            if (numEnd - i > 1 && !AddRegion(i, numEnd))
                return false;
            i = numEnd;
        }

        // resourceRaw is already in ascending order because each resource starts at or after the
        // previous resource's end.
        if (!ValidateResourceRegions(text, resourceRaw))
        {
            regions = Array.Empty<(int, int)>();
            return false;
        }

        // With no ranges the post-checks still run, so an unprotected call, brace or "://" in
        // plain text still fails the scan.
        if (raw.Count == 0)
        {
            return !HasUnprotectedCallLikeOpen(text, Array.Empty<(int, int)>()) &&
                   !HasUnprotectedCodeLikeStructure(text, Array.Empty<(int, int)>()) &&
                   !HasUnprotectedResourceMarker(text, Array.Empty<(int, int)>());
        }

        // Ranges are sorted by start and strictly overlapping ones are joined; touching ranges
        // such as (0,5) and (5,8) stay separate, while (0,5) and (3,9) become (0,9).
        raw.Sort((a, b) => a.Start.CompareTo(b.Start));
        var merged = new List<(int, int)> { raw[0] };

        for (int n = 1; n < raw.Count; n++)
        {
            var last = merged[^1];
            if (raw[n].Start < last.Item2)
            {
                var newEnd = Math.Max(last.Item2, raw[n].Item2);
                // A merged range longer than RegionCap fails the whole scan, even if each part was
                // within the cap.
                if (newEnd - last.Item1 > RegionCap)
                {
                    regions = Array.Empty<(int, int)>();
                    return false;
                }
                merged[^1] = (last.Item1, newEnd);
            }
            else
            {
                merged.Add(raw[n]);
            }
        }

        // The post-checks use the merged list, so a character counts as protected when any merged
        // range covers it.
        if (HasUnprotectedCallLikeOpen(text, merged) ||
            HasUnprotectedCodeLikeStructure(text, merged) ||
            HasUnprotectedResourceMarker(text, merged))
        {
            regions = Array.Empty<(int, int)>();
            return false;
        }

        regions = merged;
        return true;

        // Records [start, end) after checking the cap; an empty range is dropped but still reports
        // success. requireWholeCallExpression adds the check on the text ahead of a call.
        bool AddRegion(
            int start,
            int end,
            bool requireWholeCallExpression = false)
        {
            if (requireWholeCallExpression &&
                HasUnsupportedCallPrefix(text, start))
            {
                return false;
            }
            if (end - start > RegionCap)
                return false;
            if (end > start)
                raw.Add((start, end));
            return true;
        }

        // Records the range in both lists; an empty resource range is dropped from raw but stays
        // in resourceRaw, where ValidateResourceRegions rejects it.
        bool AddResource(int start, int end)
        {
            if (!AddRegion(start, end))
                return false;
            resourceRaw.Add((start, end));
            return true;
        }
    }

    /// <summary>
    /// Binary search over ranges sorted by Start and non-overlapping, as TryScan returns them. An
    /// index equal to a range's Start moves the search left, so true is returned only for Start
    /// &lt; index &lt; End; an empty list returns false.
    /// </summary>
    public static bool IsInsideProtected(IReadOnlyList<(int Start, int End)> regions, int index)
    {
        int left = 0, right = regions.Count - 1;
        while (left <= right)
        {
            int mid = (left + right) / 2;
            var (start, end) = regions[mid];
            if (index <= start)
                right = mid - 1;
            else if (index >= end)
                left = mid + 1;
            else
                return true;
        }
        return false;
    }

    /// <summary>
    /// Re-bases ranges to the substring [offset, offset + length): ranges ending at or before
    /// offset are dropped, the loop stops at the first one starting at or after the end, and the
    /// rest are clipped and shifted. For (5,15) and (20,30) with offset 10 and length 15 the result
    /// is (0,5) and (10,15).
    /// </summary>
    internal static IReadOnlyList<(int Start, int End)> SliceRegions(
        IReadOnlyList<(int Start, int End)> regions,
        int offset,
        int length)
    {
        if (regions.Count == 0 || length <= 0)
            return Array.Empty<(int, int)>();
        // checked makes an overflowing offset + length throw OverflowException instead of wrapping
        // to a negative end.
        var end = checked(offset + length);
        var result = new List<(int, int)>();
        foreach (var (start, regEnd) in regions)
        {
            if (regEnd <= offset) continue;
            if (start >= end) break;
            result.Add((Math.Max(start, offset) - offset,
                Math.Min(regEnd, end) - offset));
        }
        return result;
    }

    /// <summary>
    /// Same binary search as IsInsideProtected but with Start inclusive: true when Start &lt;=
    /// index &lt; End. The post-checks use this form.
    /// </summary>
    private static bool IsProtectedCharacter(
        IReadOnlyList<(int Start, int End)> regions,
        int index)
    {
        int left = 0, right = regions.Count - 1;
        while (left <= right)
        {
            int mid = (left + right) / 2;
            var (start, end) = regions[mid];
            if (index < start) right = mid - 1;
            else if (index >= end) left = mid + 1;
            else return true;
        }
        return false;
    }

    /// <summary>
    /// True only when every character of [start, start + length) is covered; each one is looked up
    /// separately, and a zero length returns true.
    /// </summary>
    private static bool IsProtectedRange(
        IReadOnlyList<(int Start, int End)> regions,
        int start,
        int length)
    {
        for (int i = start; i < start + length; i++)
        {
            if (!IsProtectedCharacter(regions, i))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Applies per-resource rules that the matchers alone do not enforce; any failure fails the
    /// whole scan.
    /// </summary>
    private static bool ValidateResourceRegions(
        string text,
        List<(int Start, int End)> resources)
    {
        for (int i = 0; i < resources.Count; i++)
        {
            var (start, end) = resources[i];
            // Resources must lie inside the text, be non-empty, and be strictly ascending with at
            // least one character between consecutive ones.
            if (start < 0 || end <= start || end > text.Length)
                return false;
            if (i > 0 && resources[i - 1].End >= start)
                return false;

            // The character right after a resource must not continue it: letters, digits, marks,
            // surrogates, '_', '#', '/', '?', '@', '[', '\', or a ':' not followed by whitespace
            // (a ':' at the very end also fails). "a.com: x" passes, "a.com:x" fails.
            if (end < text.Length)
            {
                var next = text[end];
                if (char.IsLetterOrDigit(next) || IsCombiningMark(next) ||
                    char.IsSurrogate(next) || next == '_' ||
                    next is '#' or '/' or '?' or '@' or '[' or '\\' ||
                    next == ':' && (end + 1 >= text.Length ||
                                    !char.IsWhiteSpace(text[end + 1])))
                {
                    return false;
                }
            }

            // A resource that runs to the end of the text gets the extra international check.
            if (end == text.Length && HasAmbiguousInternationalEnd(text, start, end))
                return false;

            var schemeIndex = text.IndexOf("://", start, end - start,
                StringComparison.Ordinal);
            if (schemeIndex >= 0)
            {
                var schemeStart = schemeIndex - 1;
                while (schemeStart >= start && (char.IsAsciiLetterOrDigit(text[schemeStart])
                    || text[schemeStart] == '+' || text[schemeStart] == '-' ||
                    text[schemeStart] == '.'))
                {
                    schemeStart--;
                }
                schemeStart++;
                if (schemeStart != start ||
                    text.IndexOf("://", schemeIndex + 3, end - schemeIndex - 3,
                        StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
            }

            int atCount = 0;
            for (int offset = start; offset < end; offset++)
            {
                if (text[offset] == '@' && ++atCount > 1)
                    return false;
                if (offset > start && offset + 3 < end &&
                    text.AsSpan(offset, 4).Equals("www.".AsSpan(),
                    StringComparison.OrdinalIgnoreCase) &&
                    IsDomainLabelChar(text[offset - 1], true))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Decides whether a resource ending at the end of the text could run on into following script.
    /// Only resources whose last component holds non-ASCII characters, or that have a wide full
    /// stop after a complete host, are examined at all.
    /// </summary>
    private static bool HasAmbiguousInternationalEnd(string text, int start, int end)
    {
        var resource = text.AsSpan(start, end - start);
        if (!TerminalComponentContainsNonAscii(resource) &&
            !HasEquivalentSeparatorAfterCompleteHost(resource))
        {
            return false;
        }

        // A non-ASCII letter, digit, mark or surrogate right before the resource makes the
        // boundary ambiguous.
        if (start > 0)
        {
            var previous = text[start - 1];
            if (char.IsSurrogate(previous) || previous > 127 &&
                (char.IsLetterOrDigit(previous) || IsCombiningMark(previous)))
            {
                return true;
            }
        }

        if (resource.IndexOf("://".AsSpan(), StringComparison.Ordinal) >= 0 ||
            resource.StartsWith("www.".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            resource.IndexOf('@') >= 0)
        {
            return true;
        }

        var hasBareDomainSeparator = resource.IndexOfAny(['.', '\u3002', '\uff0e',
            '\uFF61']) >= 0;
        // Targets that start like quoted, variable, relative, rooted, UNC, home or drive paths are
        // not host names and pass.
        var isNonHostTarget = resource[0] is '"' or '$' or '\'' or '.' or '/' or
            '\\' or '~' ||
            (resource.Length >= 3 && char.IsAsciiLetter(resource[0]) &&
             resource[1] == ':' && resource[2] is '/' or '\\');
        if (isNonHostTarget)
            return false;

        // For the rest, a domain separator anywhere, or a ':' or '[' before the first path
        // separator, counts as a host and makes the end ambiguous.
        var pathSeparator = resource.IndexOfAny(['/', '\\']);
        var authority = pathSeparator >= 0 ? resource[..pathSeparator] : resource;
        return hasBareDomainSeparator || authority.IndexOf(':') >= 0 ||
               authority.IndexOf('[') >= 0;
    }

    /// <summary>
    /// Finds the component after the last '/', '\', '?', '#', '&amp;', '=' or domain separator:
    /// "a.com/路径" ends with "路径" and returns true, "例え.com" ends with "com" and returns false.
    /// </summary>
    private static bool TerminalComponentContainsNonAscii(
        ReadOnlySpan<char> resource)
    {
        var componentStart = 0;
        for (var i = 0; i < resource.Length; i++)
        {
            if (resource[i] is '/' or '\\' or '?' or '#' or '&' or '=' ||
                IsDomainSeparator(resource[i]))
            {
                componentStart = i + 1;
            }
        }

        for (var i = componentStart; i < resource.Length; i++)
        {
            if (resource[i] > 127)
                return true;
        }
        return false;
    }

    private static bool HasEquivalentSeparatorAfterCompleteHost(
        ReadOnlySpan<char> resource)
    {
        var hostStart = 0;
        var schemeIndex = resource.IndexOf("://".AsSpan(), StringComparison.Ordinal);
        if (schemeIndex >= 0)
            hostStart = schemeIndex + 3;
        var wwwPrefixed = resource[hostStart..]
            .StartsWith("www.".AsSpan(), StringComparison.OrdinalIgnoreCase);

        for (var i = hostStart; i < resource.Length; i++)
        {
            if (resource[i] is '/' or '?' or '#')
                break;

            if (resource[i] is '。' or '．' or '｡')
            {
                var host = resource[hostStart..i];
                var dotCount = 0;
                foreach (var ch in host)
                    dotCount += ch == '.' ? 1 : 0;
                if (dotCount >= (wwwPrefixed ? 2 : 1))
                    return true;
            }
        }
        return false;
    }

    private static bool HasUnprotectedResourceMarker(
        string text,
        IReadOnlyList<(int Start, int End)> regions)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (i + 2 < text.Length && text[i] == ':' && text[i + 1] == '/' &&
                text[i + 2] == '/' && !IsProtectedRange(regions, i, 3))
            {
                return true;
            }

            if (text[i] == '@' && !IsProtectedCharacter(regions, i) && i > 0 &&
                i + 1 < text.Length && !char.IsWhiteSpace(text[i - 1]) &&
                !char.IsWhiteSpace(text[i + 1]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Length of the run of c starting at i; zero when text[i] is not c or i is at the end.
    /// </summary>
    private static int CountRun(string text, int i, char c)
    {
        int n = 0;
        while (i + n < text.Length && text[i + n] == c) n++;
        return n;
    }

    /// <summary>
    /// Advances over ASCII letters, digits, '-', '.' and '_'; unlike the token-continuation test in
    /// TryScan it does not accept '+'.
    /// </summary>
    private static int SkipAsciiToken(string text, int i)
    {
        while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) ||
            text[i] == '-' || text[i] == '.' || text[i] == '_'))
        {
            i++;
        }
        return i;
    }

    /// <summary>
    /// Returns the start of the first backtick run of exactly fenceLen on the same line; shorter
    /// and longer runs are skipped whole. Returns -1 at a line break or the end.
    /// </summary>
    private static int FindFenceClose(string text, int from, int fenceLen)
    {
        for (int j = from; j < text.Length; j++)
        {
            var c = text[j];
            if (c == '\n' || c == '\r') return -1;

            if (text[j] == '`')
            {
                int n = CountRun(text, j, '`');
                if (n == fenceLen) return j;
                j += n - 1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the index of close on the same line, treating '\' as escaping the next character;
    /// returns -1 at a line break or the end.
    /// </summary>
    private static int FindQuoteClose(string text, int from, char close)
    {
        for (int j = from; j < text.Length; j++)
        {
            var c = text[j];
            if (c == '\n' || c == '\r') return -1;

            if (c == '\\' && j + 1 < text.Length) j++;
            else if (c == close) return j;
        }
        return -1;
    }

    /// <summary>
    /// Recognizes drive ("C:\" or "C:/"), UNC ("\\"), rooted ("/"), home ("~/") and relative ("./",
    /// "../") starts.
    /// </summary>
    private static bool LooksLikePathStart(string text, int i)
    {
        var driveWin = i + 2 < text.Length && char.IsAsciiLetter(text[i]) &&
            text[i + 1] == ':' && (text[i + 2] == '/' || text[i + 2] == '\\');

        if (!(driveWin || (i + 1 < text.Length && text[i] == '\\' && text[i + 1] == '\\') ||
            (i < text.Length && text[i] == '/') ||
            text.AsSpan(i).StartsWith("~/".AsSpan(), StringComparison.Ordinal) ||
            text.AsSpan(i).StartsWith("./".AsSpan(), StringComparison.Ordinal) ||
            text.AsSpan(i).StartsWith("../".AsSpan(), StringComparison.Ordinal)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A quoted body [start, end) is path-like when it starts like a path or has '/' or '\' after
    /// its first character; an empty body is not.
    /// </summary>
    private static bool LooksLikeQuotedPath(string text, int start, int end)
    {
        if (start >= end) return false;
        if (LooksLikePathStart(text, start)) return true;
        for (int i = start + 1; i < end; i++)
        {
            if (text[i] == '/' || text[i] == '\\') return true;
        }
        return false;
    }

    /// <summary>
    /// Ranges of CJK ideographs, kana, Hangul syllables, CJK punctuation and halfwidth/fullwidth
    /// forms.
    /// </summary>
    private static bool IsCjk(char c) =>
        c is (>= '\u4E00' and <= '\u9FFF') or (>= '\u3040' and <= '\u30FF') or
           (>= '\u3400' and <= '\u4DBF') or (>= '\uAC00' and <= '\uD7AF') or
           (>= '\u3000' and <= '\u303F') or (>= '\uFF00' and <= '\uFFEF');

    private static bool IsCombiningMark(char c) => char.GetUnicodeCategory(c) is
        UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or
        UnicodeCategory.EnclosingMark;

    /// <summary>
    /// With allowInternational false, only ASCII letters, digits and '-' are allowed. With it true, non-ASCII
    /// letters, digits and marks are allowed, plus a fixed set of joiners and hyphen-like
    /// characters.
    /// </summary>
    private static bool IsDomainLabelChar(char c, bool allowInternational) =>
        char.IsAsciiLetterOrDigit(c) || c == '-' ||
        (allowInternational && (c is '\u00AD' or '\u200C' or '\u200D' or '\u00B7' or '\u0375' or
                      '\u05F3' or '\u05F4' or '\u30FB' or '\uFE63' or '\uFF0D' ||
                      c > 127 && (char.IsLetterOrDigit(c) || IsCombiningMark(c))));

    /// <summary>
    /// ASCII period plus the ideographic, fullwidth and halfwidth ideographic full stops, which
    /// IDNA treats as label separators.
    /// </summary>
    private static bool IsDomainSeparator(char c) =>
        c is '.' or '\u3002' or '\uFF0E' or '\uFF61';

    /// <summary>
    /// Arabic and CJK sentence punctuation that ends an unquoted Unix path body.
    /// </summary>
    private static bool IsResourceTextBoundary(char c) => c is
        '\u061B' or '\u061F' or '\u06D4' or '、' or '。' or '！' or '，' or
        '；' or '？';

    /// <summary>
    /// RFC 5322 atext characters plus '.', extended with non-ASCII letters, digits and combining
    /// marks.
    /// </summary>
    private static bool IsEmailLocalChar(char c) =>
        char.IsAsciiLetterOrDigit(c) ||
        c is '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or '-' or '.' or
             '/' or '=' or '?' or '^' or '_' or '`' or '{' or '|' or '}' or '~' ||
        c > 127 && (char.IsLetterOrDigit(c) || IsCombiningMark(c));

    /// <summary>
    /// An e-mail local part may only start where the previous character is not itself a local-part
    /// character.
    /// </summary>
    private static bool IsEmailStart(string text, int i) =>
        i < text.Length && IsEmailLocalChar(text[i]) &&
        (i == 0 || !IsEmailLocalChar(text[i - 1]));

    /// <summary>
    /// True for a non-ASCII letter, digit or mark (or one of three listed signs) that does not
    /// continue a label and whose run reaches a domain separator before any ASCII letter or
    /// non-label character: "例え.jp" qualifies, "例えa.jp" does not.
    /// </summary>
    private static bool IsExtendedDomainStart(string text, int i)
    {
        if (i >= text.Length || text[i] <= 127 ||
            !(char.IsLetterOrDigit(text[i]) || IsCombiningMark(text[i]) ||
              text[i] is '\u0375' or '\u05F3' or '\u05F4'))
        {
            return false;
        }
        if (i > 0 && IsDomainLabelChar(text[i - 1], true))
            return false;

        var hasSeparator = false;
        for (int j = i; j < text.Length; j++)
        {
            if (IsDomainSeparator(text[j]))
            {
                hasSeparator = true;
                break;
            }
            if (char.IsAsciiLetter(text[j])) return false;
            if (!IsDomainLabelChar(text[j], true)) break;
        }
        return hasSeparator;
    }

    /// <summary>
    /// Maps a Unix path prefix to the start of its first segment: "../" and "./" or "~/" need a
    /// character after them, "//" and "/" need a likely segment character next. For "/usr/bin" the
    /// first segment starts one past the slash.
    /// </summary>
    private static bool TryGetUnixPathSegmentStart(
        string text,
        int i,
        out int firstSegmentStart)
    {
        firstSegmentStart = i;

        if (text.AsSpan(i).StartsWith("../".AsSpan(), StringComparison.Ordinal))
        {
            firstSegmentStart = i + 3;
            return firstSegmentStart < text.Length;
        }

        if (text.AsSpan(i).StartsWith("~/".AsSpan(), StringComparison.Ordinal) ||
            text.AsSpan(i).StartsWith("./".AsSpan(), StringComparison.Ordinal))
        {
            firstSegmentStart = i + 2;
            return firstSegmentStart < text.Length;
        }

        if (text[i] == '/' && i + 2 < text.Length && text[i + 1] == '/' &&
            IsLikelyUnixSegmentStart(text[i + 2]))
        {
            firstSegmentStart = i + 2;
            return true;
        }

        if (text[i] == '/' && i + 1 < text.Length &&
            IsLikelyUnixSegmentStart(text[i + 1]))
        {
            firstSegmentStart = i + 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Letters, digits, '-', '.', '_', '~' and any non-ASCII character may begin a segment.
    /// </summary>
    private static bool IsLikelyUnixSegmentStart(char c)
    {
        return char.IsLetterOrDigit(c) ||
            c is '-' or '.' or '_' or '~' ||
            c > 127;
    }

    /// <summary>
    /// '[' followed by ':' or a hex digit, with at least two more characters in the text.
    /// </summary>
    private static bool LooksLikeBracketedIpv6Start(string text, int i)
    {
        return i + 2 < text.Length && text[i] == '[' &&
            (text[i + 1] == ':' || char.IsAsciiHexDigit(text[i + 1]));
    }

    private static bool TryGetRelativeUnixPath(string text, int i)
    {
        if (i >= text.Length)
            return false;

        bool IsPrefixChar(char c) =>
            char.IsLetterOrDigit(c) ||
            c is '_' or '-' or '.' or '$' or '{' or '}' or '~' ||
            c > 127;

        if (!IsPrefixChar(text[i]) || i > 0 && IsPrefixChar(text[i - 1]))
            return false;

        for (var j = i; j < text.Length; j++)
        {
            if (text[j] == '/')
            {
                return j > i && j + 1 < text.Length &&
                       text[j + 1] is not '*' and not '/';
            }

            if (text[j] == '\\' && j + 1 < text.Length)
            {
                j++;
                continue;
            }
            if (!IsPrefixChar(text[j]))
                return false;
        }
        return false;
    }

    /// <summary>
    /// Checks the characters between start and the next '/' for a domain separator; text with no
    /// later '/' returns false.
    /// </summary>
    private static bool FirstPathSegmentContainsDomainSeparator(string text, int start)
    {
        var nextSeparator = text.IndexOf('/', start + 1);
        if (nextSeparator < 0)
            return false;

        for (var i = start + 1; i < nextSeparator; i++)
        {
            if (IsDomainSeparator(text[i]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Walks a path body from its first segment to a boundary and returns its end. Quoted parts are
    /// skipped whole, runs of separators collapse, and with '\' as separator '/' also separates. In
    /// '/' paths a backslash escapes the next character.
    /// </summary>
    private static MatchState MatchPathBody(
        string text,
        int firstSegStart,
        char sep,
        out int end)
    {
        end = firstSegStart;
        var hardStart = firstSegStart;
        var i = firstSegStart;
        var segmentStart = i;

        while (i < text.Length)
        {
            var c = text[i];

            // A quote inside a path must close on the same line; an unclosed one fails the scan
            // with end at the quote.
            if (c == '"' || c == '\'')
            {
                var close = FindQuoteClose(text, i + 1, c);
                if (close < 0)
                {
                    end = i;
                    return MatchState.Unsafe;
                }
                i = close + 1;
                hardStart = i;
                segmentStart = i;
                continue;
            }

            if (c == sep || sep == '\\' && c == '/')
            {
                if (i == segmentStart)
                {
                    while (i < text.Length && (text[i] == sep || sep == '\\' && text[i] == '/'))
                        i++;
                    hardStart = i;
                    segmentStart = i;
                }
                else
                {
                    i++;
                    hardStart = i;
                    segmentStart = i;
                }
                continue;
            }

            if (sep == '/' && c == '\\' && i + 1 < text.Length)
            {
                i += 2;
                continue;
            }

            // '/' paths stop at whitespace, Arabic or CJK boundary punctuation, backticks and
            // curly double quotes. '\' paths allow spaces and stop at line breaks, quotes and
            // characters invalid in Windows names.
            var isBoundary = sep == '/' ? char.IsWhiteSpace(c) ||
                IsResourceTextBoundary(c) || c == '`' || c == '“' || c == '”' :
                c is '\n' or '\r' or '"' or '\'' or '*' or ',' or ':' or ';' or
                '<' or '>' or '?' or '`' or '|' or '’' or '“' or '”' or '。' or
                '！' or '，' or '；' or '？';
            if (isBoundary)
                break;

            // A path body longer than RegionCap fails the scan instead of being cut.
            if (i - firstSegStart + 1 > RegionCap)
            {
                end = i;
                return MatchState.Unsafe;
            }
            i++;
        }

        // The last segment is trimmed at its first whitespace. For "C:\Program Files\app is here."
        // the body runs to the end, and the trim leaves "C:\Program Files\app".
        var trimmedEnd = hardStart;
        while (trimmedEnd < i)
        {
            if (sep == '/' && text[trimmedEnd] == '\\' && trimmedEnd + 1 < i)
            {
                trimmedEnd += 2;
                continue;
            }
            if (char.IsWhiteSpace(text[trimmedEnd])) break;
            trimmedEnd++;
        }
        end = trimmedEnd;

        // Nothing after the prefix, as in "./ x", gives None so other matchers can try.
        if (end <= firstSegStart)
            return MatchState.None;

        return MatchState.Protected;
    }

    /// <summary>
    /// Matches an address at i and sets end past the domain. Once an '@' after a local part has
    /// been seen, a bad domain fails the scan instead of returning None.
    /// </summary>
    private static MatchState MatchEmail(string text, int i, out int end)
    {
        end = i;
        int s;

        if (text[i] == '"')
        {
            // A quoted local part must close on the same line and be followed directly by '@'; an
            // unclosed quote fails the scan only if an '@' appears later.
            int qEnd = FindQuoteClose(text, i + 1, '"');
            if (qEnd < 0)
            {
                return text.IndexOf('@', i + 1) >= 0 ? MatchState.Unsafe : MatchState.None;
            }
            if (qEnd + 1 >= text.Length || text[qEnd + 1] != '@')
                return MatchState.None;
            s = qEnd + 2;
        }
        else
        {
            int lEnd = i;
            bool previousWasDot = false;
            bool hasNonAscii = false;
            while (lEnd < text.Length && IsEmailLocalChar(text[lEnd]))
            {
                if (char.IsHighSurrogate(text[lEnd]))
                {
                    return text.IndexOf('@', lEnd + 1) >= 0 ? MatchState.Unsafe : MatchState.None;
                }
                if (text[lEnd] == '.')
                {
                    // Leading, doubled or trailing dots in the local part make this not an
                    // address.
                    if (lEnd == i || previousWasDot) return MatchState.None;
                    previousWasDot = true;
                }
                else
                {
                    previousWasDot = false;
                    hasNonAscii |= text[lEnd] > 127;
                }
                lEnd++;
            }
            if (lEnd == i || previousWasDot || lEnd >= text.Length || text[lEnd] != '@')
                return MatchState.None;
            // A local part with non-ASCII characters fails the scan.
            if (hasNonAscii)
                return MatchState.Unsafe;

            s = lEnd + 1;
        }

        // A bare '@' at the end of the text fails the scan.
        if (s >= text.Length)
            return MatchState.Unsafe;

        if (text[s] == '[')
        {
            int close = text.IndexOf(']', s + 1);
            if (close < 0 || !IPAddress.TryParse(
                text[(s + 1)..close], out _))
            {
                return MatchState.Unsafe;
            }
            end = close + 1;
            return MatchState.Protected;
        }

        int domainEnd = DomainLabels(text, s, out bool validDomain);
        if (validDomain)
        {
            switch (AnalyzeDomainContinuation(text, domainEnd))
            {
                case DomainContinuationState.ParseInternational:
                    domainEnd = DomainLabels(text, s, out validDomain, true);
                    break;
                case DomainContinuationState.Unsafe:
                    return MatchState.Unsafe;
            }
        }
        if (!validDomain)
            domainEnd = DomainLabels(text, s, out validDomain, true);
        if (!validDomain)
            return MatchState.Unsafe;

        end = domainEnd;
        return MatchState.Protected;
    }

    private static MatchState MatchSchemeUrl(string text, int i, out int end)
    {
        end = i;
        int s = i;

        // Scheme characters are ASCII letters, digits, '+', '-' and '.'.
        while (s < text.Length && (char.IsAsciiLetterOrDigit(text[s]) ||
            text[s] == '+' || text[s] == '-' || text[s] == '.'))
        {
            s++;
        }

        bool isFileScheme = false;
        int afterSep;
        if (s + 2 < text.Length && text[s] == ':' && text[s + 1] == '/' &&
            text[s + 2] == '/' && s > i)
        {
            isFileScheme = text.AsSpan(i, s - i).Equals("file".AsSpan(), StringComparison.OrdinalIgnoreCase);
            afterSep = s + 3;
        }
        else
        {
            // A "name::" token such as a scope operator fails the scan.
            if (s > i && s + 1 < text.Length && text[s] == ':' && text[s + 1] == ':')
                return MatchState.Unsafe;
            if (s > i && s + 1 < text.Length && text[s] == ':' && !char.IsWhiteSpace(text[s + 1]) &&
                !(s - i == 1 && text[s + 1] is '/' or '\\'))
            {
                return MatchResourceTail(text, i, s + 1, out end);
            }
            if (text.AsSpan(i).StartsWith("www.".AsSpan(), StringComparison.OrdinalIgnoreCase))
                afterSep = i;
            else
                return MatchState.None;
        }

        // Nothing after "://" fails the scan.
        if (afterSep >= text.Length)
            return MatchState.Unsafe;

        if (isFileScheme)
        {
            return MatchResourceTail(text, i, afterSep, out end);
        }

        // After "://" an authority is required, so None from MatchUrlAuthority is turned into
        // Unsafe.
        var authorityResult = MatchUrlAuthority(text, afterSep, out int tailStart);
        if (authorityResult != MatchState.Protected)
            return authorityResult == MatchState.None ? MatchState.Unsafe : authorityResult;

        if (tailStart < text.Length && text[tailStart] is '/' or '?' or '#')
        {
            return MatchResourceTail(text, i, tailStart, out end);
        }

        end = tailStart;
        return MatchState.Protected;
    }

    /// <summary>
    /// Parses [userinfo@]host[:port] up to whitespace or one of '/', '?', '#', '&lt;', '&gt;',
    /// straight or curly double quotes, or a backtick. The host is a bracketed IPv6 literal, IPv4,
    /// a domain, or a single label such as "localhost".
    /// </summary>
    private static MatchState MatchUrlAuthority(string text, int start, out int end)
    {
        end = start;
        int a = start;

        while (a < text.Length && !char.IsWhiteSpace(text[a]) &&
               text[a] is not '/' and not '?' and not '#' and not '<' and not '>' and
               not '"' and not '`' and not '“' and not '”')
        {
            a++;
        }

        if (a == start)
            return MatchState.Unsafe;

        int hostStart = start;

        int at = text.LastIndexOf('@', a - 1, a - start);
        if (at >= start)
        {
            if (at == start)
                return MatchState.Unsafe;
            hostStart = at + 1;
        }

        int hostEnd;
        if (hostStart < a && text[hostStart] == '[')
        {
            int close = text.IndexOf(']', hostStart + 1, a - hostStart - 1);
            if (close < 0 || !IPAddress.TryParse(text[(hostStart + 1)..close], out var ip) ||
                ip.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return MatchState.Unsafe;
            }
            hostEnd = close + 1;
        }
        else
        {
            int colon = text.IndexOf(':', hostStart, a - hostStart);
            int candidateHostEnd = colon >= 0 ? colon : a;

            if (IPAddress.TryParse(text[hostStart..candidateHostEnd], out var ipv4) &&
                ipv4.AddressFamily == AddressFamily.InterNetwork)
            {
                hostEnd = candidateHostEnd;
            }
            else
            {
                int domainEnd = DomainLabels(text, hostStart, out bool validDomain);
                if (validDomain)
                {
                    switch (AnalyzeDomainContinuation(text, domainEnd))
                    {
                        case DomainContinuationState.ParseInternational:
                            domainEnd = DomainLabels(text, hostStart, out validDomain, true);
                            break;
                        case DomainContinuationState.Unsafe:
                            return MatchState.Unsafe;
                    }
                }
                if (!validDomain)
                    domainEnd = DomainLabels(text, hostStart, out validDomain, true);
                // Single-label hosts must be made entirely of label characters up to the colon or
                // authority end, and IDN-map to 1–63 ASCII characters without a leading or
                // trailing '-'.
                if (!validDomain)
                {
                    domainEnd = hostStart;
                    while (domainEnd < candidateHostEnd &&
                           IsDomainLabelChar(text[domainEnd], true))
                    {
                        domainEnd++;
                    }
                    if (domainEnd != candidateHostEnd || domainEnd == hostStart)
                        return MatchState.Unsafe;

                    try
                    {
                        var idn = new IdnMapping();
                        var ascii = idn.GetAscii(text[hostStart..domainEnd]);
                        if (ascii.Length < 1 || ascii.Length > 63 ||
                            ascii[0] == '-' || ascii[^1] == '-')
                        {
                            return MatchState.Unsafe;
                        }
                    }
                    catch (ArgumentException)
                    {
                        return MatchState.Unsafe;
                    }
                }
                if (domainEnd != candidateHostEnd)
                    return MatchState.Unsafe;
                hostEnd = domainEnd;
            }
        }

        // Anything left after the host must be ':' and 1 or more digits with a value of at most
        // 65535; accumulation stops as soon as the value exceeds it.
        if (hostEnd < a)
        {
            if (text[hostEnd] != ':')
                return MatchState.Unsafe;
            var portStart = hostEnd + 1;
            var p = portStart;
            var port = 0;
            while (p < a && char.IsAsciiDigit(text[p]))
            {
                port = port * 10 + (text[p] - '0');
                if (port > 65535)
                    return MatchState.Unsafe;
                p++;
            }
            if (p != a || p == portStart)
                return MatchState.Unsafe;
        }

        end = a;
        return MatchState.Protected;
    }

    /// <summary>
    /// Four dot-separated groups of 1–3 digits, each at most 255. A fourth digit in a group, a
    /// missing dot or a fifth '.' returns None, so "1.2.3.4.5" and "10.0.0.1." fall to the later
    /// domain and number-run rules.
    /// </summary>
    private static MatchState MatchIpv4Resource(string text, int i, out int end)
    {
        end = i;
        int a = i;

        for (int n = 0; n < 4; n++)
        {
            int val = 0, dg = 0;
            while (a < text.Length && char.IsAsciiDigit(text[a]) && dg < 3)
            {
                val = val * 10 + (text[a] - '0');
                dg++;
                a++;
            }
            if (dg == 0 || val > 255 || a < text.Length && char.IsAsciiDigit(text[a]))
                return MatchState.None;
            if (n < 3)
            {
                if (a >= text.Length || text[a] != '.') return MatchState.None;
                a++;
            }
        }
        if (a < text.Length && text[a] == '.')
            return MatchState.None;
        if (a < text.Length && (char.IsLetterOrDigit(text[a]) || text[a] == '-'))
            return MatchState.Unsafe;

        // A ':' must start a port of digits at most 65535, otherwise the scan fails.
        if (a < text.Length && text[a] == ':')
        {
            if (a + 1 >= text.Length || !char.IsAsciiDigit(text[a + 1]))
                return MatchState.Unsafe;
            a++;
            int port = 0;
            while (a < text.Length && char.IsAsciiDigit(text[a]))
            {
                port = port * 10 + (text[a] - '0');
                if (port > 65535)
                    return MatchState.Unsafe;
                a++;
            }
        }

        if (a < text.Length && text[a] is '/' or '?' or '#')
            return MatchResourceTail(text, i, a, out end);

        end = a;
        return MatchState.Protected;
    }

    /// <summary>
    /// '[' without any ']' fails the scan if a ':' follows anywhere, otherwise returns None.
    /// Content that is not an IPv6 address, such as "[a]", returns None.
    /// </summary>
    private static MatchState MatchBracketedIpv6Resource(string text, int i, out int end)
    {
        end = i;
        int close = text.IndexOf(']', i + 1);

        if (close < 0)
        {
            return text.AsSpan(i + 1).IndexOf(':') < 0 ? MatchState.None : MatchState.Unsafe;
        }

        if (!IPAddress.TryParse(
            text[(i + 1)..close], out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return MatchState.None;
        }

        // An optional ":port" after ']' needs at least one digit and a value of at most 65535.
        int q = close + 1;
        if (q < text.Length && text[q] == ':')
        {
            int portStart = ++q;
            int port = 0;
            while (q < text.Length && char.IsAsciiDigit(text[q]))
            {
                port = port * 10 + (text[q] - '0');
                if (port > 65535)
                    return MatchState.Unsafe;
                q++;
            }
            if (q == portStart)
                return MatchState.Unsafe;
        }

        if (q < text.Length && text[q] is '/' or '?' or '#')
            return MatchResourceTail(text, i, q, out end);

        end = q;
        return MatchState.Protected;
    }

    /// <summary>
    /// Matches the tail of a resource from tailStart to whitespace or one of '"', '&lt;', '&gt;',
    /// '`' and curly double quotes, then strips trailing punctuation. It never returns None: an
    /// empty or rejected tail is Unsafe.
    /// </summary>
    private static MatchState MatchResourceTail(
        string text,
        int resourceStart,
        int tailStart,
        out int end)
    {
        end = tailStart;

        if (tailStart >= text.Length)
            return MatchState.Unsafe;

        int a = tailStart;
        bool seenAscii = false;
        bool seenNonAscii = false;

        // A bare tail (the rest of "scheme:") has no tentative delimiters; a tail starting with
        // '?' or '#' is already past the path.
        bool isBareTail = text[tailStart] is not ('/' or '?' or '#');
        bool afterQueryOrFragment = text[tailStart] is '?' or '#';

        while (a < text.Length && !char.IsWhiteSpace(text[a]) &&
               text[a] is not ('"' or '<' or '>' or '`' or '“' or '”'))
        {
            char ch = text[a];

            if (ch is '?' or '#')
                afterQueryOrFragment = true;

            // '#', '&', '/', '?' and '=' start a new component, so the per-component script
            // tracking restarts.
            bool isResourceDelimiter = ch is '#' or '&' or '/' or '?' or '=';

            if (isResourceDelimiter)
            {
                seenAscii = false;
                seenNonAscii = false;
                a++;
                continue;
            }

            // In a path tail before any '?' or '#', a ',', '.', ':', ';' or '!' followed by
            // another non-terminator character fails the scan; "/a.b" fails while "/a." keeps the
            // dot for trimming.
            bool isTentativeDelimiter = !isBareTail && !afterQueryOrFragment &&
                ch is ',' or '.' or ':' or ';' or '!';

            if (isTentativeDelimiter && a + 1 < text.Length && !char.IsWhiteSpace(text[a + 1]) &&
                text[a + 1] is not ('"' or '<' or '>' or '`' or '“' or '”'))
            {
                return MatchState.Unsafe;
            }

            // Non-ASCII punctuation fails the scan, and one component may not mix ASCII and
            // non-ASCII letters or digits.
            if (ch > 127)
            {
                var category = char.GetUnicodeCategory(ch);
                if (category is UnicodeCategory.ConnectorPunctuation or
                    UnicodeCategory.DashPunctuation or UnicodeCategory.OpenPunctuation or
                    UnicodeCategory.ClosePunctuation or UnicodeCategory.InitialQuotePunctuation or
                    UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation)
                {
                    return MatchState.Unsafe;
                }
                if (char.IsLetterOrDigit(ch) || IsCombiningMark(ch))
                {
                    seenNonAscii = true;
                    if (seenAscii)
                        return MatchState.Unsafe;
                }
            }
            else if (char.IsAsciiLetterOrDigit(ch))
            {
                seenAscii = true;
                if (seenNonAscii)
                    return MatchState.Unsafe;
            }
            a++;
        }

        if (a == tailStart)
            return MatchState.Unsafe;

        // Trimming counts from resourceStart, so brackets opened in the scheme or host part still
        // balance closers in the tail.
        end = StripTrailingPunctuation(text, resourceStart, a);
        if (end <= tailStart)
            return MatchState.Unsafe;
        return MatchState.Protected;
    }

    private static int StripTrailingPunctuation(string text, int start, int end)
    {
        static bool IsOuterPunctuation(char c) => c is
            '.' or ',' or ';' or ':' or '!' or '?' or
            '\'' or '’' or '。' or '，' or '；' or '：' or '！' or '？';

        int roundOpen = 0;
        int roundClose = 0;
        int squareOpen = 0;
        int squareClose = 0;
        int braceOpen = 0;
        int braceClose = 0;

        for (int j = start; j < end; j++)
        {
            switch (text[j])
            {
                case '(': roundOpen++; break;
                case ')': roundClose++; break;
                case '[': squareOpen++; break;
                case ']': squareClose++; break;
                case '{': braceOpen++; break;
                case '}': braceClose++; break;
            }
        }

        bool HasUnmatchedClosing(char c) => c switch
        {
            ')' => roundClose > roundOpen,
            ']' => squareClose > squareOpen,
            '}' => braceClose > braceOpen,
            _ => false
        };

        int cut = end;
        while (cut > start && IsOuterPunctuation(text[cut - 1]))
            cut--;
        if (cut <= start || !HasUnmatchedClosing(text[cut - 1]))
            return end;

        int r = cut;
        while (r > start && HasUnmatchedClosing(text[r - 1]))
        {
            switch (text[r - 1])
            {
                case ')': roundClose--; break;
                case ']': squareClose--; break;
                case '}': braceClose--; break;
            }
            r--;
        }
        return r;
    }

    /// <summary>
    /// Reads an identifier of ASCII letters, digits, '_', '-' and '.', then checks in order for a
    /// gloss, generic arguments, member chains, a call body or a bare domain. start and end
    /// describe the matched range, and start moves only for a gloss.
    /// </summary>
    private static MatchState MatchCallOrDomain(
        string text,
        int i,
        out int start,
        out int end)
    {
        start = i;
        int a = i;

        while (a < text.Length && (char.IsAsciiLetterOrDigit(text[a]) ||
            text[a] is '_' or '-' or '.') && !IsCjk(text[a]))
        {
            a++;
        }

        end = a;

        int b = SkipHorizontalWhitespace(text, a);
        int afterCallee = b;
        // A gloss needs whitespace between the word and '(', so "f(x)" never takes this branch.
        if (b > a && b < text.Length && text[b] == '(' &&
            TryMatchNaturalLanguageParenthetical(text, i, a, b, out int parenEnd))
        {
            start = b;
            end = parenEnd;
            return MatchState.NaturalLanguageParenthetical;
        }

        // Generic arguments such as "Dictionary<string, int[]>" are matched by balanced '<' and
        // '>' with a restricted character set; any other character fails the scan.
        if (b < text.Length && text[b] == '<')
        {
            int depth = 0;

            for (int j = b; j < text.Length; j++)
            {
                if (j - i > RegionCap)
                    return MatchState.Unsafe;

                var ch = text[j];

                if (ch == '<')
                {
                    depth++;
                    continue;
                }

                if (ch == '>')
                {
                    depth--;
                    if (depth == 0)
                    {
                        afterCallee = SkipHorizontalWhitespace(text, j + 1);
                        break;
                    }
                    continue;
                }

                if (!char.IsAsciiLetterOrDigit(ch) &&
                    ch is not ('_' or '?' or '&' or '*' or '.' or ',' or
                              '[' or ']' or '(' or ')' or ':' or ' '))
                {
                    return MatchState.Unsafe;
                }
            }

            // A '<' that is never balanced leaves afterCallee unchanged and is rejected.
            if (afterCallee == b)
                return MatchState.Unsafe;
        }

        // Member chains after generic arguments, as in "Foo<T>.Bar<U>(x)", may have their own
        // balanced generic arguments.
        while (afterCallee + 1 < text.Length && text[afterCallee] == '.' &&
               (char.IsAsciiLetter(text[afterCallee + 1]) || text[afterCallee + 1] == '_'))
        {
            int n = afterCallee + 1;
            while (n < text.Length && (char.IsAsciiLetterOrDigit(text[n]) || text[n] == '_'))
                n++;

            if (n < text.Length && text[n] == '<')
            {
                int depth = 0;
                int close = -1;
                for (int j = n; j < text.Length; j++)
                {
                    if (j - i > RegionCap)
                        return MatchState.Unsafe;

                    var ch = text[j];
                    if (ch == '<')
                    {
                        depth++;
                        continue;
                    }
                    if (ch == '>')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            close = j + 1;
                            break;
                        }
                        continue;
                    }
                    if (!char.IsAsciiLetterOrDigit(ch) &&
                        ch is not ('_' or '?' or '&' or '*' or '.' or ',' or
                                  '[' or ']' or '(' or ')' or ':' or ' '))
                    {
                        return MatchState.Unsafe;
                    }
                }
                if (close < 0)
                    return MatchState.Unsafe;
                n = close;
            }
            afterCallee = n;
        }

        // "Math.Max(a, b)" reaches here with the '(' right after the callee. A complete call
        // followed by more code-like text fails the scan.
        if (afterCallee < text.Length && text[afterCallee] == '(')
        {
            var state = ScanCallBody(
                text, i, afterCallee, out var callEnd);

            if (state == MatchState.Protected && HasCallChainContinuation(
                text, callEnd))
            {
                end = callEnd;
                return MatchState.Unsafe;
            }
            if (state != MatchState.None)
            {
                end = callEnd;
                return state;
            }
            end = a;
        }
        else if (TryMatchBareDomain(text, i, out int domainEnd, out bool domainUnsafe))
        {
            end = domainEnd;
            return MatchState.Protected;
        }
        else if (domainUnsafe)
        {
            return MatchState.Unsafe;
        }

        return MatchState.None;
    }

    /// <summary>
    /// Recognizes an English gloss in parentheses after a word, as in "the World Health
    /// Organization (WHO) said", and sets end past ')'. The word must be ASCII letters preceded by
    /// whitespace and another word that is not a call-intro or code keyword. The gloss must close
    /// within 80 characters with no code characters.
    /// </summary>
    private static bool TryMatchNaturalLanguageParenthetical(
        string text,
        int wordStart,
        int wordEnd,
        int openParen,
        out int end)
    {
        end = openParen;
        if (wordStart <= 0 || wordEnd <= wordStart || openParen <= wordEnd)
            return false;

        for (int i = wordStart; i < wordEnd; i++)
        {
            if (!char.IsAsciiLetter(text[i]))
                return false;
        }

        for (int i = wordEnd; i < openParen; i++)
        {
            if (text[i] != '\t' && text[i] != ' ')
                return false;
        }

        int preceding = wordStart - 1;
        if (text[preceding] != '\t' && text[preceding] != ' ')
            return false;
        while (preceding >= 0 && (text[preceding] == '\t' || text[preceding] == ' '))
            preceding--;
        if (preceding < 0)
            return false;

        int tokenStart = preceding + 1;
        while (preceding >= 0 && char.IsAsciiLetter(text[preceding]))
            preceding--;
        int identifierStart = preceding + 1;
        if (tokenStart == identifierStart)
            return false;

        string identifier = text[identifierStart..tokenStart];
        if (IsAllowedCallIntroWord(identifier) || IsCodeCallIntroWord(identifier))
            return false;

        int searchLimit = Math.Min(text.Length, openParen + 80 + 1);
        int closeParen = -1;
        for (int i = openParen + 1; i < searchLimit; i++)
        {
            char c = text[i];
            if (c is '\r' or '\n' or '"' or '#' or '$' or '%' or '\'' or '(' or '/' or
                ':' or ';' or '<' or '=' or '>' or '@' or '[' or '\\' or ']' or '`' or
                '{' or '}')
                return false;
            if (c == ')')
            {
                closeParen = i;
                break;
            }
        }
        if (closeParen < 0)
            return false;

        int glossEnd = closeParen - 1;
        while (glossEnd > openParen && (text[glossEnd] == '\t' || text[glossEnd] == ' '))
            glossEnd--;
        if (glossEnd <= openParen)
            return false;

        // A gloss ending in '!' or '?' skips the acronym test and is checked without that mark.
        char delimiter = text[glossEnd];
        bool startsNewSentence = delimiter is '!' or '?';
        int labelEnd = startsNewSentence ? glossEnd : closeParen;

        bool sentenceEndGloss =
            IsNaturalLanguageSentenceEndGloss(text, wordStart, openParen, closeParen);
        // Otherwise the gloss must be an acronym, or a lowercase phrase that ends a sentence.
        if (!startsNewSentence && !IsNaturalLanguageAcronym(
                text.AsSpan(openParen + 1, labelEnd - openParen - 1)) &&
            !sentenceEndGloss)
        {
            return false;
        }
        // Gloss characters are limited to ASCII letters, digits, spaces, tabs, '-' and '’', with
        // at least one letter.
        bool containsGlossLetter = false;
        for (int gloss = openParen + 1; gloss < labelEnd; gloss++)
        {
            char c = text[gloss];
            if (char.IsAsciiLetter(c))
            {
                containsGlossLetter = true;
            }
            else if (!char.IsAsciiDigit(c) && c is not ('\t' or ' ' or '-' or '’'))
            {
                return false;
            }
        }
        if (!containsGlossLetter)
            return false;

        if (sentenceEndGloss)
        {
            end = closeParen + 1;
            return true;
        }

        // A gloss that does not end the sentence must be followed by whitespace and another ASCII
        // letter, as " said" is above.
        int afterGloss = closeParen + 1;
        if (afterGloss >= text.Length || !(text[afterGloss] is '\t' or ' '))
            return false;
        afterGloss = SkipHorizontalWhitespace(text, afterGloss);
        if (afterGloss >= text.Length || !char.IsAsciiLetter(text[afterGloss]))
            return false;

        end = closeParen + 1;
        return true;
    }

    /// <summary>
    /// Trimmed value of 2–12 uppercase ASCII letters and digits with at least two letters: "WHO"
    /// and "B2B" pass, "G20" does not.
    /// </summary>
    private static bool IsNaturalLanguageAcronym(ReadOnlySpan<char> value)
    {
        value = value.Trim();
        if (value.Length < 2 || value.Length > 12)
            return false;

        var letterCount = 0;
        foreach (var c in value)
        {
            switch (c)
            {
                case >= 'A' and <= 'Z':
                    ++letterCount;
                    break;
                case >= '0' and <= '9':
                    break;
                default:
                    return false;
            }
        }
        return letterCount >= 2;
    }

    /// <summary>
    /// True when ')' is followed by '.', '!' or '?', the trimmed gloss is 2–40 lowercase letters,
    /// spaces and '-' with at least two letters, and two ASCII words precede the word before the
    /// parenthesis. For "uses the cache (in memory)." the counted words are "the" and "uses".
    /// </summary>
    private static bool IsNaturalLanguageSentenceEndGloss(
        string text,
        int wordStart,
        int openParen,
        int closeParen)
    {
        if (closeParen + 1 >= text.Length ||
            text[closeParen + 1] is not ('.' or '!' or '?'))
        {
            return false;
        }

        var value = text.AsSpan(
            openParen + 1, closeParen - openParen - 1).Trim();
        if (value.Length is < 2 or > 40)
            return false;

        var lowercaseLetterCount = 0;
        foreach (var c in value)
        {
            switch (c)
            {
                case >= 'a' and <= 'z':
                    ++lowercaseLetterCount;
                    break;
                case ' ' or '-':
                    break;
                default:
                    return false;
            }
        }
        if (lowercaseLetterCount < 2)
            return false;

        var previousWordEnd = wordStart - 1;
        var wordCount = 0;
        while (previousWordEnd >= 0 && wordCount < 2)
        {
            while (previousWordEnd >= 0 &&
                   text[previousWordEnd] is '\t' or ' ')
            {
                previousWordEnd--;
            }

            var previousWordStart = previousWordEnd + 1;
            while (previousWordEnd >= 0 &&
                   char.IsAsciiLetter(text[previousWordEnd]))
            {
                --previousWordEnd;
            }
            if (previousWordStart == previousWordEnd + 1)
                break;

            wordCount++;
        }
        return wordCount >= 2;
    }

    private static int SkipHorizontalWhitespace(string text, int from)
    {
        while (from < text.Length && text[from] is '\t' or ' ')
            from++;
        return from;
    }

    private static bool HasUnprotectedCallLikeOpen(
        string text,
        IReadOnlyList<(int Start, int End)> regions)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '(' || IsProtectedCharacter(regions, i))
                continue;

            int p = i - 1;
            bool hasWhitespace = false;
            bool hasLineBreak = false;
            bool hasInlineComment = false;

            while (p >= 0)
            {
                while (p >= 0 && IsCallGapCharacter(text[p]))
                {
                    hasWhitespace = true;
                    hasLineBreak |= text[p] is '\n' or '\r';
                    p--;
                }

                if (p < 1 || text[p - 1] != '*' || text[p] != '/')
                    break;

                int open = text.LastIndexOf("/*", p - 1, StringComparison.Ordinal);
                if (open < 0)
                    return true;
                hasWhitespace = true;
                hasInlineComment = true;
                p = open - 1;
            }

            // A '(' with only gaps before it to the text start is judged by LooksLikePrefixCall
            // instead.
            if (p < 0)
            {
                if (LooksLikePrefixCall(text, i))
                    return true;
                continue;
            }

            char c = text[p];
            if (char.IsSurrogate(c))
                return true;

            if (char.IsLetterOrDigit(c) || c is '!' or '"' or '#' or '$' or '\'' or
                ')' or '.' or ':' or '>' or '?' or '@' or ']' or '_' or '`' or '\u2019' or
                '\u201D')
            {
                if (!hasWhitespace || hasLineBreak || hasInlineComment ||
                    c is '!' or '"' or '\'' or ')' or '>' or ']' or '`' or
                    '’' or '”')
                {
                    return true;
                }
                if (c > 127 && !char.IsLetterOrDigit(c))
                    return true;
                return true;
            }
        }
        return false;
    }

    private static bool IsCallGapCharacter(char c)
    {
        if (char.IsWhiteSpace(c))
            return true;

        var category = char.GetUnicodeCategory(c);
        return category is UnicodeCategory.NonSpacingMark or
            UnicodeCategory.SpacingCombiningMark or
            UnicodeCategory.EnclosingMark or
            UnicodeCategory.Format;
    }

    private static bool HasUnsupportedCallPrefix(string text, int start)
    {
        if (start <= 0)
            return false;

        int p = start - 1;
        bool hasWhitespace = false;
        while (p >= 0 && char.IsWhiteSpace(text[p]))
        {
            hasWhitespace = true;
            p--;
        }
        if (p < 0)
            return false;

        char c = text[p];
        if (p >= 1 && text[p - 1] == '*' && c == '/')
            return true;
        if (hasWhitespace && c is '#' or '$' or '.' or '/' or ':' or '>' or '?' or '@' or ']')
            return true;
        if (hasWhitespace && (char.IsLetterOrDigit(c) || c == '_'))
        {
            int boundary = p;
            while (boundary > 0 && (char.IsLetterOrDigit(text[boundary - 1]) ||
                text[boundary - 1] == '_'))
            {
                boundary--;
            }
            return !IsAllowedCallIntroWord(text[boundary..(p + 1)]);
        }
        return hasWhitespace ? c is not ('!' or '(' or '.' or ':' or ';' or '?' or '{') :
            c is not ('(' or ';');
    }

    /// <summary>
    /// Words after which a call may stand in prose ("run init()"); they also stop a parenthesis
    /// after them from counting as a gloss.
    /// </summary>
    private static bool IsAllowedCallIntroWord(string word) =>
        word.Equals("call", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("init", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("use", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("do", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("run", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("start", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("see", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("invoke", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("execute", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Code keywords that, as the word two places before a parenthesis, prevent it from being taken
    /// as a gloss.
    /// </summary>
    private static bool IsCodeCallIntroWord(string word) =>
        word.Equals("return", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("await", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("new", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("throw", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("yield", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("if", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("for", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("foreach", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("while", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("switch", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("case", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("lock", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("using", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("nameof", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("typeof", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("sizeof", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("default", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikePrefixCall(string text, int open)
    {
        int i = open + 1;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;

        if (i < text.Length && text[i] == '(')
        {
            int j = i + 1;
            while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
            int wordStart = j;

            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] is '+' or '-' or '*' or '_'))
                j++;

            return j > wordStart && j < text.Length && char.IsWhiteSpace(text[j]);
        }

        if (i + 1 < text.Length && text[i] == '#' && text[i + 1] == '\'')
            i += 2;
        else if (i < text.Length && text[i] is '#' or '$' or '.' or ':' or '@')
            i++;

        int objStart = i;
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '+'
            or '-' or '*' or '/' or '_'))
        {
            i++;
        }

        if (i > objStart && i < text.Length && text[i] == ',')
            return true;

        if (i <= objStart || i >= text.Length || !char.IsWhiteSpace(text[i]))
            return false;

        int close = text.IndexOf(')', i + 1);
        return close < 0 || text.IndexOf("://", i + 1, close - i - 1, StringComparison.Ordinal) < 0;
    }

    private static bool HasUnprotectedCodeLikeStructure(
        string text,
        IReadOnlyList<(int Start, int End)> regions)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (IsProtectedCharacter(regions, i)) continue;
            char c = text[i];

            if (i + 1 < text.Length && !IsProtectedCharacter(regions, i + 1))
            {
                char c2 = text[i + 1];
                if ((c == '/' && c2 is '*' or '/') || (c == '=' && c2 == '>') ||
                    (c == '-' && c2 == '>') || (c == '<' && c2 == '%') || (c == '%' && c2 == '>'))
                {
                    return true;
                }
            }

            if (c == '{' || c == '}') return true;

            // '[' right after a letter, digit, surrogate, quote, ']', ')' or '_' is an indexer.
            if (c == '[')
            {
                int p = i - 1;
                if ((p >= 0 && !char.IsWhiteSpace(text[p]) && (char.IsLetterOrDigit(text[p]) ||
                    char.IsSurrogate(text[p]) || text[p] is '"' or '\'' or ']' or ')' or '_')))
                {
                    return true;
                }

                // A '[' whose body starts like an identifier and holds ':', ',' or whitespace
                // within RegionCap characters counts as structure: "[see below]" fails, "[note]"
                // passes. A missing ']' in that window also fails.
                int q = i + 1;
                while (q < text.Length && char.IsWhiteSpace(text[q])) q++;
                if (q < text.Length && text[q] != '[' && (char.IsLetterOrDigit(text[q]) ||
                    text[q] is '"' or '#' or '$' or '\'' or '@' or '_'))
                {
                    int scanLimit = Math.Min(RegionCap + 1, text.Length - (i + 1));
                    int close = text.AsSpan(i + 1, scanLimit).IndexOf(']');
                    if (close < 0)
                        return true;

                    int end = i + 1 + close;
                    if (end > i + 1)
                    {
                        var body = text.AsSpan(i + 1, end - i - 1);
                        int bq = 0;
                        while (bq < body.Length && char.IsWhiteSpace(body[bq])) bq++;

                        if (bq < body.Length && (char.IsLetterOrDigit(body[bq]) ||
                            body[bq] is '"' or '#' or '$' or '\'' or '@' or '_') &&
                            ContainsBracketStructureSeparator(body))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    private static bool ContainsBracketStructureSeparator(ReadOnlySpan<char> body)
    {
        foreach (var c in body)
        {
            if (c is ':' or ',' or '\t' or ' ' or '\r' or '\n')
                return true;
        }
        return false;
    }

    private static bool HasCallChainContinuation(string text, int from)
    {
        int j = from;
        while (j < text.Length && char.IsWhiteSpace(text[j])) j++;

        for (;;)
        {
            if (j < text.Length && char.IsWhiteSpace(text[j]))
            {
                j++;
                continue;
            }

            if (j + 1 < text.Length && text[j] == '/' && text[j + 1] == '*')
            {
                int end = text.IndexOf("*/", j + 2, StringComparison.Ordinal);
                if (end < 0)
                    return true;
                if (text.IndexOf("/*", j + 2, end - (j + 2),
                    StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
                j = end + 2;
                continue;
            }

            if (j + 1 < text.Length && text[j] == '/' && text[j + 1] == '/')
            {
                int end = text.IndexOfAny(['\r', '\n'], j + 2);
                if (end < 0)
                    return false;
                j = end + 1;
                continue;
            }

            break;
        }

        if (j >= text.Length)
            return false;

        var n = text[j];
        var boundary = j + 1 >= text.Length || char.IsWhiteSpace(text[j + 1]);
        if (n == ';')
            return false;
        if (n is ')' or ']' or '}')
            return true;
        if (n == ',')
            return j + 1 < text.Length;
        if (n is '!' or '.' or '?')
        {
            if (!boundary)
                return true;
            int k = j + 1;
            while (k < text.Length && char.IsWhiteSpace(text[k])) k++;
            return k < text.Length;
        }

        if (char.IsLetterOrDigit(n) || n == '_')
        {
            int wordEnd = j;
            while (wordEnd < text.Length && (char.IsLetterOrDigit(text[wordEnd]) || text[wordEnd] == '_')) wordEnd++;
            return !IsAllowedCallFollowingWord(text[j..wordEnd]);
        }

        return true;
    }

    private static bool IsAllowedCallFollowingWord(string word) =>
        word.Equals("rest", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("done", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("here", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("after", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("plain", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("now", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("end", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("middle", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("first", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("next", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("early", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("suffix", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans from the opening '(' to the ')' that brings the paren depth to zero with no open '['
    /// and sets end past it. It never returns None; it returns Unsafe for line breaks, "//",
    /// unterminated or nested block comments, stray '/', '#', '%', '\', '{' or '}', unclosed
    /// strings, interpolated strings, and bodies longer than RegionCap.
    /// </summary>
    private static MatchState ScanCallBody(
        string text,
        int objStart,
        int openParen,
        out int end)
    {
        end = openParen;
        int depth = 0;
        int square = 0;
        int i = openParen;

        while (i < text.Length)
        {
            if (i - objStart > RegionCap)
                return MatchState.Unsafe;

            char c = text[i];

            if (c is '\n' or '\r')
                return MatchState.Unsafe;

            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                return MatchState.Unsafe;

            if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int e = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (e < 0)
                    return MatchState.Unsafe;
                if (text.IndexOf("/*", i + 2, e - (i + 2),
                    StringComparison.Ordinal) >= 0)
                {
                    return MatchState.Unsafe;
                }
                i = e + 2;
                continue;
            }

            // '/' starts a regex literal only after the '(' or an operator-like character, so
            // "f(/a+/g)" is accepted while "f(a / b)" fails at the stray '/'.
            if (c == '/' && IsRegexStart(text, i, openParen))
            {
                int close = FindRegexClose(text, i + 1);
                if (close < 0)
                    return MatchState.Unsafe;
                i = close + 1;
                while (i < text.Length && char.IsAsciiLetter(text[i])) i++;
                continue;
            }

            if (c == '/')
                return MatchState.Unsafe;

            if (c == '"')
            {
                if (IsInterpolatedQuoteStart(text, i, openParen))
                    return MatchState.Unsafe;

                // Three or more quotes start a raw string closed by a run at least as long; "@""
                // before a quote selects verbatim rules; other strings use backslash escapes.
                int run = CountRun(text, i, '"');
                if (run >= 3)
                {
                    int close = FindQuoteRunClose(text, i + run, run);
                    if (close < 0)
                        return MatchState.Unsafe;
                    i = close + run;
                }
                else
                {
                    int q = i > openParen && text[i - 1] == '@' ?
                        FindVerbatimClose(text, i + 1) : FindQuoteClose(text, i + 1, '"');
                    if (q < 0)
                        return MatchState.Unsafe;
                    i = q + 1;
                }
                continue;
            }

            // Backtick literals must close on the same line and may not contain "${".
            if (c == '`')
            {
                int q = FindQuoteClose(text, i + 1, '`');
                if (q < 0)
                    return MatchState.Unsafe;

                var s = text.AsSpan(i + 1, q - i - 1);
                if (s.IndexOf("${".AsSpan(), StringComparison.Ordinal) >= 0 || s.IndexOfAny('\r', '\n') >= 0)
                    return MatchState.Unsafe;

                i = q + 1;
                continue;
            }

            if (c == '\'')
            {
                int q = FindQuoteClose(text, i + 1, '\'');
                if (q < 0)
                    return MatchState.Unsafe;
                i = q + 1;
                continue;
            }

            if (c is '#' or '%' or '\\' or '{' or '}')
                return MatchState.Unsafe;

            if (c == '(')
                depth++;
            else if (c == ')')
            {
                depth--;
                if (depth == 0 && square == 0)
                {
                    end = i + 1;
                    return MatchState.Protected;
                }
                if (depth < 0)
                    return MatchState.Unsafe;
            }
            else if (c == '[')
                square++;
            else if (c == ']')
            {
                square--;
                if (square < 0)
                    return MatchState.Unsafe;
            }
            i++;
        }
        return MatchState.Unsafe;
    }

    /// <summary>
    /// None lets the caller try other rules, Protected records the match,
    /// NaturalLanguageParenthetical records only the parenthesis, and Unsafe fails the whole scan.
    /// </summary>
    private enum MatchState { None, Protected, NaturalLanguageParenthetical, Unsafe }

    /// <summary>
    /// Detects "$\"", "$@\"" and "@$\"" prefixes, looking only at characters after the opening '('.
    /// </summary>
    private static bool IsInterpolatedQuoteStart(string text, int quote, int openParen)
        => quote > openParen && text[quote - 1] == '$' ||
           quote > openParen + 1 && text[quote - 2] == '$' && text[quote - 1] == '@' ||
           quote > openParen + 1 && text[quote - 2] == '@' && text[quote - 1] == '$';

    /// <summary>
    /// Looks back past whitespace inside the call; the '(' itself or one of '(', '[', '{', '=',
    /// ',', ':', ';', '?', '!' makes the '/' a regex start.
    /// </summary>
    private static bool IsRegexStart(string text, int slash, int openParen)
    {
        int p = slash - 1;
        while (p > openParen && char.IsWhiteSpace(text[p])) p--;
        return p == openParen || text[p] is '(' or '[' or '{' or '=' or ',' or ':' or ';' or '?' or '!';
    }

    /// <summary>
    /// Returns the closing '/' of a regex on the same line, treating '\' as an escape and '/'
    /// inside a '[...]' class as literal: "/[/]x/" closes at its last slash.
    /// </summary>
    private static int FindRegexClose(string text, int from)
    {
        bool isClass = false;
        for (int i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\r' or '\n')
                return -1;
            if (c == '\\' && i + 1 < text.Length)
                i++;
            else if (c == '[')
                isClass = true;
            else if (c == ']' && isClass)
                isClass = false;
            else if (c == '/' && !isClass)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns the start of the first quote run at least runLen long on the same line, skipping
    /// shorter runs whole.
    /// </summary>
    private static int FindQuoteRunClose(string text, int from, int runLen)
    {
        for (int i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\r' or '\n')
                return -1;

            if (text[i] == '"')
            {
                int n = CountRun(text, i, '"');
                if (n >= runLen) return i;
                i += n - 1;
            }
        }
        return -1;
    }

    /// <summary>
    /// In verbatim strings a doubled quote is literal; the first single quote on the same line
    /// closes.
    /// </summary>
    private static int FindVerbatimClose(string text, int from)
    {
        for (int i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\r' or '\n')
                return -1;

            if (text[i] == '"')
            {
                if (i + 1 < text.Length && text[i + 1] == '"') i++;
                else return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// allowInternational true parses international labels right away. Otherwise the ASCII parse comes first,
    /// and a continuation check decides whether to reparse. An optional ":digits" and a /?# tail
    /// may follow. An Unsafe tail sets unsafeContinuation so the caller can reject the scan.
    /// </summary>
    private static bool TryMatchBareDomain(
        string text,
        int i,
        out int end,
        out bool unsafeContinuation,
        bool allowInternational = false)
    {
        // For "example.com:8080/docs?q=1" the labels end before ':', the digits are taken as a
        // port without a range check, and the tail is matched from '/'.
        end = i;
        unsafeContinuation = false;
        int j = DomainLabels(text, i, out bool valid, allowInternational);

        if (valid && !allowInternational)
        {
            switch (AnalyzeDomainContinuation(text, j))
            {
                case DomainContinuationState.ParseInternational:
                    j = DomainLabels(text, i, out valid, true);
                    break;
                case DomainContinuationState.Unsafe:
                    unsafeContinuation = true;
                    return false;
            }
        }
        if (!valid && !allowInternational)
            j = DomainLabels(text, i, out valid, true);
        if (!valid)
            return false;

        if (j < text.Length && text[j] == ':' && j + 1 < text.Length && char.IsAsciiDigit(text[j + 1]))
        {
            int q = j + 1;
            while (q < text.Length && char.IsAsciiDigit(text[q])) q++;
            j = q;
        }

        if (j < text.Length && text[j] is '/' or '?' or '#')
        {
            if (MatchResourceTail(text, i, j, out int tailEnd) == MatchState.Unsafe)
            {
                unsafeContinuation = true;
                return false;
            }
            j = tailEnd;
        }
        end = j;
        return true;
    }

    private enum DomainContinuationState { None, ParseInternational, Unsafe }

    /// <summary>
    /// Inspects the character right after an ASCII-only domain parse. A separator followed by a
    /// label character, or a supplementary letter or digit, is Unsafe. A run of international label
    /// characters ending at a separator, '/', '?', '#', '&lt;', '&gt;' or ":digit" asks for an
    /// international reparse, as in "a.com例.jp". Otherwise such a run is Unsafe unless it starts
    /// with a soft or wide hyphen.
    /// </summary>
    private static DomainContinuationState AnalyzeDomainContinuation(string text, int from)
    {
        if (from >= text.Length)
            return DomainContinuationState.None;

        if (IsDomainSeparator(text[from]) &&
            from + 1 < text.Length && IsDomainLabelChar(text[from + 1], true))
        {
            return DomainContinuationState.Unsafe;
        }

        if (char.IsHighSurrogate(text[from]))
        {
            return Rune.TryGetRuneAt(text, from, out var rune) &&
                   (Rune.IsLetter(rune) || Rune.IsDigit(rune))
                ? DomainContinuationState.Unsafe
                : DomainContinuationState.None;
        }

        if (!IsDomainLabelChar(text[from], true))
            return DomainContinuationState.None;

        bool startsWithSoftOrWideHyphen = text[from] is '\u00AD' or '\uFE63' or '\uFF0D';
        int j = from;
        while (j < text.Length && IsDomainLabelChar(text[j], true)) j++;

        if (j < text.Length)
        {
            if (IsDomainSeparator(text[j]) || text[j] is '/' or '?' or '#' or '<' or '>')
                return DomainContinuationState.ParseInternational;
            if (text[j] == ':' && j + 1 < text.Length && char.IsAsciiDigit(text[j + 1]))
                return DomainContinuationState.ParseInternational;
        }

        return startsWithSoftOrWideHyphen ? DomainContinuationState.ParseInternational : DomainContinuationState.Unsafe;
    }

    /// <summary>
    /// Parses separator-delimited labels from start and returns the end index, or start with valid
    /// false. Each label must IDN-map to 1–63 ASCII characters without a leading or trailing '-',
    /// with at most 253 characters in all and at least two labels.
    /// </summary>
    private static int DomainLabels(
        string text,
        int start,
        out bool valid,
        bool allowInternational = false)
    {
        valid = false;
        int j = start;
        int labels = 0;
        int length = 0;
        string lastLabel = string.Empty;
        var idn = new IdnMapping();

        for (; j < text.Length; j++)
        {
            int labelStart = j;
            while (j < text.Length && IsDomainLabelChar(text[j], allowInternational)) j++;
            // An empty label or one starting or ending with '-' invalidates the whole name;
            // IdnMapping rejects other malformed labels with ArgumentException.
            if (j == labelStart || text[labelStart] == '-' || text[j - 1] == '-')
                return start;

            string asciiLabel;
            try
            {
                asciiLabel = idn.GetAscii(text[labelStart..j]);
            }
            catch (ArgumentException)
            {
                return start;
            }
            if (asciiLabel.Length is < 1 or > 63 || asciiLabel[0] == '-' ||
                asciiLabel[^1] == '-')
            {
                return start;
            }
            labels++;
            length += asciiLabel.Length + (labels > 1 ? 1 : 0);
            if (length > 253)
                return start;
            lastLabel = asciiLabel;

            // In ASCII mode the parse stops before a separator that leads into an
            // international-only character, leaving the decision to AnalyzeDomainContinuation.
            if (j >= text.Length || !IsDomainSeparator(text[j]) ||
                !allowInternational && j + 1 < text.Length &&
                !IsDomainLabelChar(text[j + 1], false) && IsDomainLabelChar(text[j + 1], true))
            {
                break;
            }
            // A separator not followed by a label character is consumed as a trailing dot, so
            // "a.com. Next" ends after the dot.
            if (j + 1 >= text.Length || !IsDomainLabelChar(text[j + 1], true))
            {
                j++;
                break;
            }
        }

        if (labels < 2)
            return start;

        valid = lastLabel.Length >= 2 && lastLabel.Any(char.IsAsciiLetter);
        return valid ? j : start;
    }

    /// <summary>
    /// Returns the index after the last digit of a run of digits and ',', '.', ':', '-', '/';
    /// "12.5." returns four past i. At least i + 1 is returned, so the walk always advances.
    /// </summary>
    private static int MatchNumberRun(string text, int i)
    {
        int j = i;
        int last = i;
        while (j < text.Length)
        {
            if (char.IsAsciiDigit(text[j]))
                last = j;
            var nextChar = text[j];
            if (char.IsAsciiDigit(nextChar))
            {
                j++;
                continue;
            }
            if (nextChar is ',' or '.' or ':' or '-' or '/')
            {
                j++;
                continue;
            }
            break;
        }
        return last + 1;
    }
}
