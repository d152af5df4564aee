/*
 * The three kinds a VOD list entry can be: movie, series or episode.
 */
using System.Net.Http;

namespace IptvWpf.ViewModels;

public enum VodItemKind
{
    Movie,
    Series,
    Episode,
}
