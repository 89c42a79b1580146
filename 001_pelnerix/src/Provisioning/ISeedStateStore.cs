namespace pelnerix.Provisioning;

public interface ISeedStateStore
{
    /// <summary>
    /// Status is tracked per seed and per push stamp, so a new push starts its own record.
    /// </summary>
    SeedStatus Get(string seedId, string pushStamp);

    void MarkApplied(SeedEntry seed, string pushStamp, string? clientName, string? accountName, string message);

    /// <summary>
    /// The status passed here is expected to be NotFound or Failed.
    /// </summary>
    void MarkFailed(SeedEntry seed, string pushStamp, SeedStatus status, string message);

    /// <summary>
    /// Returns true when the caller should log a skipped-pending message for this seed.
    /// Implementations are responsible for rate-limiting so per-window polling does not
    /// flood the log.
    /// </summary>
    bool ShouldLogPending(string seedId);
}
