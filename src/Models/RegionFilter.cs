/*
 * Describes one region choice: its name, key, country prefix, flag glyph and three stripe colours
 * given as hex strings, plus keyword lists for categories, channels and exclusions. The lists
 * default to empty arrays, never null, and ToString returns Name.
 */
using System.Collections.Generic;

namespace IptvWpf.Models;

public sealed class RegionFilter
{
    public required string Name { get; init; }
    public required string Key { get; init; }

    public string CountryPrefix { get; init; } = string.Empty;

    public string FlagGlyph { get; init; } = string.Empty;

    public string FlagStripe1 { get; init; } = "#E9D5FF";
    public string FlagStripe2 { get; init; } = "#FFFFFF";
    public string FlagStripe3 { get; init; } = "#DB2777";

    public IReadOnlyList<string> CategoryKeywords { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ChannelKeywords { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludedKeywords { get; init; } = Array.Empty<string>();

    public string DisplayName => Name;

    public override string ToString()
    {
        return DisplayName;
    }
}
