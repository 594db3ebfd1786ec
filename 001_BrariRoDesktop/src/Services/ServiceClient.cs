using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Grpc.Core;
using Grpc.Net.Client;
using BrariRo.Shared.Diagnostics;
using BrariRo.Shared.Licensing;
using Microsoft.Win32;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Snapshot of operator state pulled from the privileged service.
/// </summary>
public sealed class ServiceStatus
{
    public long   UptimeSecs   { get; init; }
    public bool   IsElevated   { get; init; }
    public bool   EtwActive    { get; init; }
    /// <summary>
    /// Strings start empty rather than null, so a partially filled snapshot is still safe to
    /// display.
    /// </summary>
    public string Version      { get; init; } = "";
    public string MachineId    { get; init; } = "";
    public string MachineName  { get; init; } = "";

    public ServiceStatus()
    {
    }
}

/// <summary>
/// Outcome of a request to enable the firewall-drop quick mode.
/// </summary>
public sealed class FirewallQuickModeResult
{
    public bool   Success { get; init; }
    public string Error   { get; init; } = "";

    public FirewallQuickModeResult()
    {
    }
}

/// <summary>
/// Persisted activation envelope.
/// </summary>
public sealed class LicenseRecord
{
    /// <summary>
    /// The JSON names are the stored format, so renaming a C# property is harmless but changing a
    /// quoted name breaks loading of existing records.
    /// </summary>
    [JsonPropertyName("license_key")]    public string   LicenseKey    { get; set; } = "";
    [JsonPropertyName("license_token")]  public string   LicenseToken  { get; set; } = "";
    [JsonPropertyName("license_id")]     public string   LicenseId     { get; set; } = "";
    /// <summary>
    /// System.Text.Json keeps initializer values for absent keys, so a record without
    /// "license_type" reads as commercial_perpetual.
    /// </summary>
    [JsonPropertyName("license_type")]   public string   LicenseType   { get; set; } = "commercial_perpetual";
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it even when the stored JSON has no
    /// "features".
    /// </summary>
    [JsonPropertyName("features")]       public List<string> Features { get; set; } = new();
    [JsonPropertyName("instance_id")]    public string   InstanceId    { get; set; } = "";
    [JsonPropertyName("instance_name")]  public string   InstanceName  { get; set; } = "";
    [JsonPropertyName("customer_name")]  public string   CustomerName  { get; set; } = "";
    [JsonPropertyName("customer_email")] public string   CustomerEmail { get; set; } = "";
    /// <summary>
    /// When absent, this becomes DateTime.MinValue, not null.
    /// </summary>
    [JsonPropertyName("activated_at")]   public DateTime ActivatedAt   { get; set; }
    [JsonPropertyName("last_validated_at")] public DateTime LastValidatedAt { get; set; }
    [JsonPropertyName("hardware_hash")]  public string   HardwareHash  { get; set; } = "";
    /// <summary>
    /// Defaults to false when the key is missing.
    /// </summary>
    [JsonPropertyName("is_valid")]       public bool     IsValid       { get; set; }
}
