/*
 * Lets the user pick a single .lwfx evidence bundle and shows whether its signature checks out,
 * with the metadata it carries. BrowseFile gets a local path from the platform file picker and
 * passes it to VerifyFileAsync. VerifyFileAsync can also be called directly with any path. It
 * reads the file as text, hands it to EvidenceVerificationService.VerifyBundle, and copies the
 * result into observable properties the view binds to. Every completed attempt sets HasResult to
 * true and fills the status header, colour and description, whether it ends in success, an invalid
 * signature, a missing file or an exception.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Threading.Tasks;
using BrariRo.Shared.Evidence;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class EvidenceVerificationViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field generates a public property with change notification, and
    /// the view binds to those generated names; the initial values are what shows before any file
    /// is verified.
    /// </summary>
    [ObservableProperty]
    private string _selectedFilePath = "";

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private bool _isVerified;

    [ObservableProperty]
    private string _statusHeader = "No Evidence Loaded";

    /// <summary>
    /// Hex colour string: grey before any attempt, "#EF4444" on every failure path, "#10B981" only
    /// when the signature is valid.
    /// </summary>
    [ObservableProperty]
    private string _statusColor = "#808080";

    [ObservableProperty]
    private string _statusDescription = "Select or drop a .lwfx file to verify its cryptographic signature.";

    [ObservableProperty]
    private string _keyId = "—";

    [ObservableProperty]
    private string _publicKeyHex = "—";

    [ObservableProperty]
    private string _createdUtc = "—";

    [ObservableProperty]
    private string _machineHash = "—";

    [ObservableProperty]
    private string _exportLabel = "—";

    [ObservableProperty]
    private string _anomaliesSummary = "0 events";

    [ObservableProperty]
    private string _exitsSummary = "0 processes";

    [ObservableProperty]
    private string _connectionsSummary = "0 active";

    [ObservableProperty]
    private string _sanitizationSummary = "—";

    /// <summary>
    /// [RelayCommand] generates a BrowseFileCommand whose parameter is the IStorageProvider, so the
    /// view supplies the picker at call time.
    /// </summary>
    [RelayCommand]
    public async Task BrowseFile(IStorageProvider storageProvider)
    {
        try
        {
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select BrariRo Forensic Evidence Bundle (.lwfx)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("BrariRo Evidence (*.lwfx)")
                    {
                        Patterns = new[] { "*.lwfx" }
                    }
                }
            });

            // If no file is chosen, nothing is changed and no status is set.
            if (files != null && files.Count > 0)
            {
                var file = files[0];
                // The path is stored before verification, so it still shows the chosen file if
                // verification fails.
                SelectedFilePath = file.Path.LocalPath;
                await VerifyFileAsync(file.Path.LocalPath);
            }
        }
        catch (Exception ex)
        {
            // Picker failures use the same red status fields as verification failures.
            StatusHeader = "Error opening file";
            StatusColor = "#EF4444";
            StatusDescription = ex.Message;
            HasResult = true;
            IsVerified = false;
        }
    }

    public async Task VerifyFileAsync(string filePath)
    {
        try
        {
            // A missing file gets its own message here instead of surfacing as a read exception.
            if (!File.Exists(filePath))
            {
                StatusHeader = "File not found";
                StatusColor = "#EF4444";
                StatusDescription = $"The specified file does not exist: {filePath}";
                HasResult = true;
                IsVerified = false;
                return;
            }

            var json = await File.ReadAllTextAsync(filePath);
            var result = EvidenceVerificationService.VerifyBundle(json);

            HasResult = true;
            IsVerified = result.IsValid;

            if (result.IsValid)
            {
                StatusHeader = "✓ CRYPTOGRAPHICALLY AUTHENTIC";
                StatusColor = "#10B981";
                StatusDescription = "Signature verified against canonical Ed25519 payload. Telemetry has not been tampered with.";
            }
            else
            {
                StatusHeader = "⚠️ TAMPERED OR INVALID SIGNATURE";
                StatusColor = "#EF4444";
                // For an invalid bundle, the service's ErrorDetail becomes the description shown
                // to the user.
                StatusDescription = result.ErrorDetail;
            }

            // Metadata is copied for invalid bundles too, so the view shows what the bundle claims
            // even when its signature fails. Blank or whitespace values display as "—", except
            // MachineHash, which displays "None".
            KeyId = !string.IsNullOrWhiteSpace(result.KeyId) ? result.KeyId : "—";
            PublicKeyHex = !string.IsNullOrWhiteSpace(result.PublicKeyHex) ? result.PublicKeyHex : "—";
            CreatedUtc = !string.IsNullOrWhiteSpace(result.CreatedUtc) ? result.CreatedUtc : "—";
            MachineHash = !string.IsNullOrWhiteSpace(result.MachineHash) ? result.MachineHash : "None";
            ExportLabel = !string.IsNullOrWhiteSpace(result.ExportLabel) ? result.ExportLabel : "—";

            AnomaliesSummary = $"{result.AnomalyCount} detected anomaly DVR clips";
            ExitsSummary = $"{result.ExitCount} terminated process records";
            ConnectionsSummary = $"{result.ConnectionCount} socket records, {result.SampleCount} samples";
            SanitizationSummary = result.Sanitized ? "Yes (RFC1918 & Usernames Redacted)" : "No (Raw Telemetry)";
        }
        catch (Exception ex)
        {
            // Only the status fields are reset here, so metadata and summaries from an earlier
            // verification stay on screen.
            StatusHeader = "Verification Error";
            StatusColor = "#EF4444";
            StatusDescription = ex.Message;
            HasResult = true;
            IsVerified = false;
        }
    }
}
