/*
 * Holds the connection settings and derives whether a scan may start. CanLaunchScan needs the
 * IsConfigured flag to be set and all three strings to be non-blank. Clone returns a new instance
 * with the same four values.
 */
using System.Text.Json.Serialization;

namespace MovieDatabase.Models;

public sealed class AppSettings
{
    public string ApiKey { get; set; } = string.Empty;
    public string ApiEndpoint { get; set; } = string.Empty;
    public string SqlConnectionString { get; set; } = string.Empty;
    public bool IsConfigured { get; set; }

    /// <summary>
    /// JsonIgnore keeps both computed flags out of the serialized settings, so only the four stored
    /// values round-trip.
    /// </summary>
    [JsonIgnore]
    public bool HasRequiredValues =>
        !string.IsNullOrWhiteSpace(ApiKey) &&
        !string.IsNullOrWhiteSpace(ApiEndpoint) &&
        !string.IsNullOrWhiteSpace(SqlConnectionString);

    [JsonIgnore]
    public bool CanLaunchScan => IsConfigured && HasRequiredValues;

    public AppSettings Clone()
    {
        return new AppSettings
        {
            ApiKey = ApiKey,
            ApiEndpoint = ApiEndpoint,
            SqlConnectionString = SqlConnectionString,
            IsConfigured = IsConfigured
        };
    }
}
