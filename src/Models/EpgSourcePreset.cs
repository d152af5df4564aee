/*
 * A selectable EPG source; IsCustom is true when Key equals "custom" ignoring case.
 */
namespace IptvWpf.Models;

public sealed class EpgSourcePreset
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public string Url { get; init; } = string.Empty;
    public bool IsCustom => string.Equals(Key, "custom", StringComparison.OrdinalIgnoreCase);

    public override string ToString() => Name;
}
