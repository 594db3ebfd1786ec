/*
 * Plain result holder for an Authenticode signature check, with defaults before any check.
 */
namespace BrariRo.Service.Security;

public sealed class AuthenticodeResult
{
    public string Status { get; set; } = "Unknown";
    public string SignerName { get; set; } = "";
    public bool IsSystem32Masquerading { get; set; } = false;
}
