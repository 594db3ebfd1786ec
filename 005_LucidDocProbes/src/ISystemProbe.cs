using BrariRo.Shared.Diagnostics;

namespace LucidDoc.Probes;

/// <summary>One check of the doctor program; each returns its findings as a result.</summary>
public interface ISystemProbe
{
    ProbeCategory Category { get; }
    string Name { get; }
    string Description { get; }
    Task<DiagnosticResult> ExecuteAsync(CancellationToken cancellationToken = default);
}
