/*
 * Backs a natural-language query bar: the question text is translated into a structured query, run
 * by the executor, and the answer, per-process rows and an optional seek time become bindable
 * state. Suggestion and disambiguation commands rewrite QueryText and rerun the query, while
 * free-tier users get no query at all. A positive result start time enables SeekDvr, which hands
 * that time to the callback given at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariRo.Desktop.Queries;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BrariRo.Desktop.ViewModels;

public sealed partial class NlQueryBarViewModel : ObservableObject
{
    private readonly QueryTranslator _translator;
    private readonly QueryExecutor _executor;
    /// <summary>
    /// Optional; when null, SeekDvr does nothing even if a seek target exists.
    /// </summary>
    private readonly Action<long>? _onSeekDvr;

    public bool IsFreeTier => BrariRo.Desktop.Services.LicenseService.Instance.IsFree;

    [ObservableProperty] private string _queryText = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _answerText = string.Empty;
    [ObservableProperty] private string _detailNotice = null!;
    [ObservableProperty] private bool _needsDisambiguation;
    [ObservableProperty] private string _disambiguationPrompt = null!;
    [ObservableProperty] private bool _canSeekDvr;
    [ObservableProperty] private long _seekTargetMs;

    public ObservableCollection<ProcessScoreItem> ProcessResults { get; } = new();
    public ObservableCollection<string> DisambiguationOptions { get; } = new();
    public ObservableCollection<string> Suggestions { get; } = new()
    {
        "Which app uploaded the most in the last hour?",
        "How much did Steam download today?",
        "Show network activity in the last 5 minutes",
        "Top downloading apps today"
    };

    public NlQueryBarViewModel(QueryTranslator translator, QueryExecutor executor, Action<long>? onSeekDvr = null)
    {
        _translator = translator;
        _executor = executor;
        _onSeekDvr = onSeekDvr;
    }

    [RelayCommand]
    public async Task ExecuteQueryAsync()
    {
        if (string.IsNullOrWhiteSpace(QueryText)) return;

        // Free-tier users return here silently, with no loading state, answer or message set.
        if (IsFreeTier)
        {
            return;
        }

        // Earlier results are cleared before awaiting, so nothing from the previous query stays
        // shown while the new one loads.
        IsLoading = true;
        HasResult = false;
        NeedsDisambiguation = false;
        DisambiguationOptions.Clear();
        ProcessResults.Clear();

        try
        {
            var structured = await _translator.TranslateAsync(QueryText, 3600000);

            // Ambiguity does not stop the query: the options are shown, and the executor still
            // runs on the same structured query.
            if (structured.NeedsDisambiguation)
            {
                NeedsDisambiguation = true;
                DisambiguationPrompt = structured.DisambiguationPrompt;
                foreach (var opt in structured.DisambiguationOptions)
                {
                    DisambiguationOptions.Add(opt);
                }
            }

            var result = await _executor.ExecuteAsync(structured);
            AnswerText = result.AnswerText;
            DetailNotice = result.DetailNotice;
            HasResult = true;

            foreach(var p in result.ProcessResults)
            {
                ProcessResults.Add(p);
            }

            // Only a positive start time enables seeking, so a StartTimestampMs of 0 leaves
            // CanSeekDvr false.
            if (result.StartTimestampMs > 0)
            {
                SeekTargetMs = result.StartTimestampMs;
                CanSeekDvr = true;
            }
            else
            {
                CanSeekDvr = false;
            }
        }
        catch (Exception ex)
        {
            AnswerText = "Error: " + ex.Message;
            HasResult = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void SelectSuggestion(string suggestion)
    {
        if (string.IsNullOrWhiteSpace(suggestion)) return;
        QueryText = suggestion;
        // Fire-and-forget: the command returns before the query finishes, and errors inside are
        // reported through AnswerText.
        _ = ExecuteQueryAsync();
    }

    [RelayCommand]
    public void SelectDisambiguation(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return;
        // Appends the chosen option in parentheses, so "Steam usage" with "steam.exe" becomes
        // "Steam usage (steam.exe)", then reruns the whole query.
        QueryText = $"{QueryText} ({candidate})";
        _ = ExecuteQueryAsync();
    }

    [RelayCommand]
    public void SeekDvr()
    {
        if (SeekTargetMs > 0 && _onSeekDvr != null)
        {
            _onSeekDvr(SeekTargetMs);
        }
    }
}
