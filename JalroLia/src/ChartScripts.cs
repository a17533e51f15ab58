/*
 * Wraps the native chart engine's script functions: compiling source, listing builtins, reading
 * series requests and drained alerts, and setting candle series. Each native string result is read
 * as UTF-8 JSON and then freed. Also works on the script text itself: it extracts a display title,
 * embeds libraries as marker comment lines carrying JSON, maps between Pine-style and wire
 * timeframe codes, and builds the host settings object.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalroLia;

internal static class ChartScripts
{
    /// <summary>
    /// Case-insensitive matching lets native property names bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions NativeJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Matches indicator( or strategy(, an optional title=, then a single- or double-quoted string
    /// with no line break. The 200 ms timeout bounds matching time, and a match that runs longer
    /// throws.
    /// </summary>
    private static readonly Regex ScriptTitle = new(
        "(?:indicator|strategy)\\s*\\(\\s*(?:title\\s*=\\s*)?(?:\"(?<title>[^\"\\r\\n]+)\"|'(?<title>[^'\\r\\n]+)')",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    internal const int MaximumSourceBytes = 5_000_000;
    /// <summary>
    /// The marker includes its trailing space, and the JSON payload starts right after it.
    /// </summary>
    private const string LibraryMarker = "// @mscript-library ";

    internal static ScriptCompileReport Compile(string source)
    {
        // Text containing NUL characters or exceeding the byte limit is rejected before the native
        // compiler is called.
        if (source.Contains('\0') || System.Text.Encoding.UTF8.GetByteCount(source) > MaximumSourceBytes)
        {
            return new ScriptCompileReport
            {
                Verdict = "unrecoverable",
                Reasons = ["Use a text script of at most 5,000,000 UTF-8 bytes."]
            };
        }
        // A null pointer or JSON "null" from the engine gives a fallback report instead of null.
        return Parse<ScriptCompileReport>(ChartEngineInterop.mfx_script_compile(source))
            ?? new ScriptCompileReport { Reasons = ["The chart engine returned no compile report."] };
    }

    internal static ScriptBuiltin[] Builtins()
    {
        return Parse<ScriptBuiltin[]>(ChartEngineInterop.mfx_script_builtins()) ?? [];
    }

    internal static ScriptRequest[] Requests(nint engine)
    {
        return Parse<ScriptRequest[]>(ChartEngineInterop.mfx_engine_script_requests(engine)) ?? [];
    }

    internal static ScriptAlert[] Alerts(nint engine)
    {
        return Parse<ScriptAlert[]>(ChartEngineInterop.mfx_engine_drain_script_events(engine)) ?? [];
    }

    internal static unsafe void SetSeries(nint engine, ScriptRequest request, ChartEngineInterop.CCandle[] candles)
    {
        // Pinning keeps the array from moving during the native call. An empty array is passed as
        // a null pointer with length 0.
        fixed (ChartEngineInterop.CCandle* pointer = candles)
        {
            ChartEngineInterop.mfx_engine_set_script_series(engine, request.Indicator, request.Symbol,
                request.Timeframe, candles.Length == 0 ? null : pointer, (UIntPtr)candles.Length);
        }
    }

    internal static T? Parse<T>(nint value)
    {
        // A null pointer becomes the text "null", so Deserialize returns default instead of
        // throwing on null input.
        return JsonSerializer.Deserialize<T>(ReadString(value) ?? "null", NativeJson);
    }

    internal static string? ReadString(nint value)
    {
        // A non-zero pointer is freed in finally even if marshalling throws, so callers must not
        // free it again.
        if (value == nint.Zero) return null;
        try
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(value);
        }
        finally { ChartEngineInterop.mfx_string_free(value); }
    }

    internal static string NameFor(string source)
    {
        // Only the first 8192 characters are searched. Without a match, the name falls back to
        // "MScript".
        Match match = ScriptTitle.Match(source[..Math.Min(source.Length, 8192)]);
        return !match.Success ? "MScript" : match.Groups["title"].Value;
    }

    internal static ScriptLibraryAttachment[] AttachedLibraries(string source)
    {
        // Lines that lack the marker or carry malformed JSON are dropped.
        return source.Split('\n').Select(ParseAttachment).OfType<ScriptLibraryAttachment>().ToArray();
    }

    internal static string SetLibrary(string source, string path, string? library)
    {
        // "Owner/Lib/1" passes; "Owner/Lib/0", "Owner//1" and "Owner/Lib" throw.
        string[] segments = path.Split('/');
        if (segments.Length != 3 || segments[0].Length == 0 || segments[1].Length == 0
            || !uint.TryParse(segments[2], out uint version) || version == 0)
            throw new FormatException("Enter the import path in Owner/Library/1 form.");
        // Any existing attachment with the same path is removed first, so a non-null library
        // replaces it and a null library just detaches it.
        List<string> lines = source.Split('\n').Where(line => ParseAttachment(line)?.Path != path).ToList();
        if (library is not null)
        {
            if (library.Trim().Length == 0) throw new FormatException("Paste the library source or open a file.");
            // The count is taken after the old entry is removed, so replacing an attachment while
            // at 32 is still allowed.
            if (lines.Count(line => ParseAttachment(line) is not null) >= 32)
                throw new FormatException("A script supports up to 32 attached libraries.");
            // JSON serialization escapes newlines in the library source, so the whole attachment
            // fits on one appended line.
            lines.Add(LibraryMarker + JsonSerializer.Serialize(new { path, source = library }));
        }
        string updated = string.Join('\n', lines);
        // The limit applies to the combined text, including every attachment.
        if (System.Text.Encoding.UTF8.GetByteCount(updated) > MaximumSourceBytes)
            throw new FormatException("Source and attached libraries exceed 5,000,000 UTF-8 bytes.");
        return updated;
    }

    private static ScriptLibraryAttachment? ParseAttachment(string line)
    {
        // Leading whitespace before the marker is tolerated. Bad JSON returns null, so the line is
        // treated as ordinary text.
        var value = line.TrimStart();
        if (!value.StartsWith(LibraryMarker, StringComparison.Ordinal)) return null;
        try { return JsonSerializer.Deserialize<ScriptLibraryAttachment>(value[LibraryMarker.Length..], NativeJson); }
        catch (JsonException) { return null; }
    }

    internal static string? WireTimeframe(string pine)
    {
        // Upper-casing makes the match case-insensitive: "d" maps to "1d", and "1m" becomes "1M",
        // which is monthly. Unsupported values return null, which leaves a request unresolved.
        return pine.ToUpperInvariant() switch
        {
            "1" => "1m",
            "5" => "5m",
            "15" => "15m",
            "30" => "30m",
            "60" => "1h",
            "240" => "4h",
            "1D" or "D" => "1d",
            "1W" or "W" => "1w",
            "1M" or "M" => "1mo",
            _ => null
        };
    }

    internal static string PineTimeframe(string wire)
    {
        // Unknown wire codes pass through unchanged. Known codes round-trip: "1d" gives "D", and
        // "D" gives back "1d".
        return wire switch
        {
            "1m" => "1",
            "5m" => "5",
            "15m" => "15",
            "30m" => "30",
            "1h" => "60",
            "4h" => "240",
            "1d" => "D",
            "1w" => "W",
            "1mo" => "M",
            _ => wire
        };
    }

    internal static System.Text.Json.Nodes.JsonObject BuildHost(string symbol, string timeframe, int digits,
        string currency, bool dark, long? lastBarUnixSeconds, string zoneId = "America/New_York")
    {
        TimeZoneInfo zone;
        // An unknown or invalid zone id falls back to New York. zoneId is updated too, so the JSON
        // names the zone actually used.
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId); }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            zoneId = "America/New_York";
            zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        }
        // The offset is taken at the last bar's time when one is given, otherwise at the current
        // time, so daylight saving matches that bar.
        DateTimeOffset exchangeTime = lastBarUnixSeconds is { } seconds
            ? DateTimeOffset.FromUnixTimeSeconds(seconds) : DateTimeOffset.UtcNow;
        var host = new System.Text.Json.Nodes.JsonObject
        {
            ["tickerid"] = symbol,
            ["ticker"] = symbol,
            ["timeframe"] = PineTimeframe(timeframe),
            ["timezone"] = zoneId,
            ["tzOffsetMinutes"] = (int)zone.GetUtcOffset(exchangeTime).TotalMinutes,
            ["currency"] = currency,
            ["bgColor"] = dark ? "#101014ff" : "#ffffffff",
            ["fgColor"] = dark ? "#ffffffff" : "#000000ff"
        };
        // digits 0 gives 1 and digits 3 gives 0.001. Values outside 0 to 12 leave mintick unset.
        // Parsing the text makes it a JSON number, not a string.
        if (digits is >= 0 and <= 12)
        {
            host["mintick"] = System.Text.Json.Nodes.JsonNode.Parse(
                digits == 0 ? "1" : "0." + new string('0', digits - 1) + "1");
        }
        return host;
    }
}
