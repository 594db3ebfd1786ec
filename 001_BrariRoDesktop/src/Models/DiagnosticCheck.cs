namespace BrariRo.Desktop.Models;

/// <summary>One checked subsystem of a diagnostic scan, as the support tab lists it.</summary>
public sealed class DiagnosticCheck
{
    public string Status { get; set; } = "";
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
}
