/*
 * Account details from an Xtream-style JSON reply, mapped from snake_case keys. Most fields pass
 * through FlexibleStringJsonConverter and stay strings, so expiry dates, trial flags and
 * connection counts are not parsed here. Auth is read as a plain int, and AllowedOutputFormats as
 * a list of strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using IptvWpf.Models.Converters;

namespace IptvWpf.Models;

public sealed class XtreamUserInfo
{
    [JsonPropertyName("username")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Username { get; set; }

    [JsonPropertyName("password")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Password { get; set; }

    [JsonPropertyName("message")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Message { get; set; }

    /// <summary>
    /// This has no converter. If the key is missing, the value stays 0, so a missing key and a real
    /// 0 look the same.
    /// </summary>
    [JsonPropertyName("auth")]
    public int Auth { get; set; }

    [JsonPropertyName("status")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Status { get; set; }

    [JsonPropertyName("exp_date")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ExpDate { get; set; }

    [JsonPropertyName("is_trial")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string IsTrial { get; set; }

    [JsonPropertyName("active_cons")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ActiveConnections { get; set; }

    [JsonPropertyName("created_at")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string CreatedAt { get; set; }

    [JsonPropertyName("max_connections")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MaxConnections { get; set; }

    /// <summary>
    /// A missing key keeps the empty list set here. An explicit JSON null replaces it with null, so
    /// readers should allow for both.
    /// </summary>
    [JsonPropertyName("allowed_output_formats")]
    public List<string> AllowedOutputFormats { get; set; } = new();
}
