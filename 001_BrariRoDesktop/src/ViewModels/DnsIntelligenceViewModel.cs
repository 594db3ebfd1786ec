/*
 * Loads a DNS query log and its summary counts from the telemetry client and shows them as a
 * bindable list. Process-name and flagged-only filters go to the server with a 200-row limit.
 * Hide-system-resolver and text-search filters are then applied locally to the returned rows.
 * Changing any filter property starts a new refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Services;
using BrariRo.Grpc;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class DnsIntelligenceViewModel : ObservableObject
{
    private readonly GrpcTelemetryClient _client;

    [ObservableProperty]
    private ObservableCollection<DnsQueryItemViewModel> _queries = new();

    [ObservableProperty]
    private ulong _totalQueries;

    [ObservableProperty]
    private ulong _nxdomainCount;

    [ObservableProperty]
    private uint _uniqueDomains1h;

    [ObservableProperty]
    private uint _flaggedCount;

    [ObservableProperty]
    private string _filterSearch = "";

    [ObservableProperty]
    private string _filterProcessName = "";

    [ObservableProperty]
    private bool _flaggedOnly;

    [ObservableProperty]
    private bool _hideSystemResolver;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private DnsQueryItemViewModel? _selectedQuery;

    public DnsIntelligenceViewModel(GrpcTelemetryClient client)
    {
        _client = client;
        // Starts the first load without awaiting it, so the list fills after construction returns.
        _ = RefreshDnsLogAsync();
    }

    [RelayCommand]
    public async Task RefreshDnsLogAsync()
    {
        IsLoading = true;
        try
        {
            var response = await _client.GetProcessDnsLogAsync(0, FilterProcessName, 200, FlaggedOnly);
            // On a null response the stats and rows keep their earlier values; the finally block
            // still clears IsLoading.
            if (response == null) return;

            TotalQueries = response.Stats.QueriesTotal;
            NxdomainCount = response.Stats.NxdomainCount;
            UniqueDomains1h = response.Stats.UniqueDomains1H;
            FlaggedCount = response.Stats.FlaggedCount;

            // The query is lazy: the filters below are chained onto it and run only during the
            // foreach that fills Queries.
            var rows = response.Queries.Select(q => new DnsQueryItemViewModel(q));
            
            if (HideSystemResolver)
            {
                rows = rows.Where(q => q.AttributionDisplay != "System Resolver");
            }

            if (!string.IsNullOrWhiteSpace(FilterSearch))
            {
                var search = FilterSearch.Trim();
                rows = rows.Where(q => q.QueryName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                 q.ProcessDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                 q.FlagReason.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            // Clears and refills the existing collection, so bound views keep the same instance.
            Queries.Clear();
            foreach (var item in rows)
            {
                Queries.Add(item);
            }
        }
        catch (Exception ex)
        {
            // Errors are written only to debug output, and the list and stats are left as they
            // were.
            System.Diagnostics.Debug.WriteLine($"[DNS Intel] Error: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Property change handlers to automatically trigger refresh when filters/toggles change
    partial void OnFlaggedOnlyChanged(bool value) => _ = RefreshDnsLogAsync();
    partial void OnHideSystemResolverChanged(bool value) => _ = RefreshDnsLogAsync();
    /// <summary>
    /// The search text is only applied locally, yet each change still fetches the log from the
    /// server again.
    /// </summary>
    partial void OnFilterSearchChanged(string value) => _ = RefreshDnsLogAsync();
    partial void OnFilterProcessNameChanged(string value) => _ = RefreshDnsLogAsync();
}
