using System.Net.Http;
using System.Text.Json;
using System.Windows;
using IptvWpf.Models;
using IptvWpf.Models.Converters;
using IptvWpf.Player;
using IptvWpf.Services;

namespace IptvWpf.ViewModels;

/// <summary>
/// Distinguishes movies, series and their episodes among on-demand items.
/// </summary>
public enum VodItemKind
{
    Movie,
    Series,
    Episode,
}
