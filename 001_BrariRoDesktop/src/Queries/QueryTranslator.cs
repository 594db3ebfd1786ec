using System.Threading;
using System.Threading.Tasks;

namespace BrariRo.Desktop.Queries;

/// <summary>
/// Unified translation engine that resolves natural-language telemetry questions into validated StructuredQueries.
/// Uses Phi Silica NPU as the primary model with a deterministic TemplateQueryParser fallback when the NPU
/// is unavailable or its result is invalid.
/// </summary>
public sealed class QueryTranslator
{
    private readonly PhiSilicaClient _phiSilica;
    private readonly TemplateQueryParser _templateParser;

    public QueryTranslator(PhiSilicaClient phiSilica, TemplateQueryParser templateParser)
    {
        _phiSilica = phiSilica;
        _templateParser = templateParser;
    }

    /// <summary>
    /// Translates a natural language input into a StructuredQuery.
    /// Caps maximum window query boundaries against the historical DVR lookback limit.
    /// </summary>
    public async Task<StructuredQuery> TranslateAsync(string naturalLanguage, long maxDvrWindowMs = 3600000, CancellationToken ct = default)
    {
        StructuredQuery query;

        try
        {
            if (await _phiSilica.IsAvailableAsync(ct))
            {
                query = await _phiSilica.TranslateAsync(naturalLanguage, ct);
                query.Validate(maxDvrWindowMs);
                // An invalid accelerator result falls through to the template parser rather than
                // being returned.
                if (query.IsValid)
                {
                    return query;
                }
            }
        }
        catch (TranslationException)
        {
            // Fallback to deterministic parser
        }
        catch
        {
            // Safe fallback on any unexpected Phi Silica error
        }

        // The fallback result is returned even when it is invalid; callers must check IsValid.
        query = _templateParser.Parse(naturalLanguage);
        query.Validate(maxDvrWindowMs);
        return query;
    }
}
