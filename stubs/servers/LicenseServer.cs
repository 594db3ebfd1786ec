// Stand-in for the licence server's revocation list (GET /v1/crl, read by the desktop's
// LicenseService.ValidateLicenseAsync). It always refuses: no licence server is reachable here,
// so no licence is confirmed or revoked through it.
namespace BrariRo.StandIns;

public static class LicenseServer
{
    public static void MapLicenseServer(this WebApplication app) =>
        app.MapGet("/v1/crl", () => Results.Json(
            new { error = "refused", message = "This is a stand-in; it serves no revocation list." },
            statusCode: StatusCodes.Status403Forbidden));
}
