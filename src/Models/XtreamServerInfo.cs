/*
 * Server details from an Xtream-style JSON reply, mapped from snake_case keys. Almost every field
 * is a string run through FlexibleStringJsonConverter, so ports and times are stored as text and
 * must be parsed by whoever reads them. TimestampNow is the one field read with the default number
 * handling.
 */
using System.Text.Json.Serialization;
using IptvWpf.Models.Converters;

namespace IptvWpf.Models;

public sealed class XtreamServerInfo
{
    [JsonPropertyName("url")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Url { get; set; }

    [JsonPropertyName("port")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Port { get; set; }

    [JsonPropertyName("https_port")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string HttpsPort { get; set; }

    [JsonPropertyName("server_protocol")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ServerProtocol { get; set; }

    [JsonPropertyName("rtmp_port")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RtmpPort { get; set; }

    [JsonPropertyName("timezone")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Timezone { get; set; }

    /// <summary>
    /// This has no custom converter, unlike the string fields. A JSON null or a missing key leaves
    /// the value null.
    /// </summary>
    [JsonPropertyName("timestamp_now")]
    public long? TimestampNow { get; set; }

    [JsonPropertyName("time_now")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string TimeNow { get; set; }
}
