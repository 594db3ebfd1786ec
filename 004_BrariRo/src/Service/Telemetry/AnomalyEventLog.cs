using BrariRo.Grpc;
using BrariRo.Service.Storage;

namespace BrariRo.Service.Telemetry;

/// <summary>
/// The service's view of the anomaly log: AnomalyScorer records through it, the gRPC service and
/// the evidence exporter read ranges from it, and the snapshot takes its 24-hour count and the
/// time of the latest event. AnomalyRepository keeps the events on disk.
/// </summary>
public sealed class AnomalyEventLog
{
    private readonly AnomalyRepository _repository;
    private long _lastEventUtcMs = -1;

    public AnomalyEventLog(AnomalyRepository repository)
    {
        _repository = repository;
    }

    public long LastEventUtcMs
    {
        get
        {
            // Read once from the stored events, then kept up to date by Record.
            if (Interlocked.Read(ref _lastEventUtcMs) < 0)
                Interlocked.Exchange(ref _lastEventUtcMs, _repository.GetEvents(0, 0, 1).FirstOrDefault()?.TimestampUtcMs ?? 0);
            return Interlocked.Read(ref _lastEventUtcMs);
        }
    }

    public void Record(AnomalyEventProto evt)
    {
        _repository.AppendEvent(evt);
        if (evt.TimestampUtcMs > LastEventUtcMs) Interlocked.Exchange(ref _lastEventUtcMs, evt.TimestampUtcMs);
    }

    /// <summary>Newest first, at most <paramref name="limit"/> (capped at 512 by the repository).</summary>
    public IEnumerable<AnomalyEventProto> GetEvents(long startUtcMs, long endUtcMs, int limit)
        => _repository.GetEvents(startUtcMs, endUtcMs, limit);

    public int Get24HourCount() => _repository.Get24HourCount(DateTime.UtcNow);
}
