namespace pelnerix.Provisioning;

/// <summary>
/// Terminal result of processing a single seed entry during apply.
/// Skipped means the seed was not this machine/window's responsibility and no state was recorded.
/// All other values indicate the seed was attempted and a decision (or failure) was reached.
/// </summary>
public enum SeedOutcome
{
    /// <summary>
    /// Skipped is the only outcome that records no state.
    /// </summary>
    Skipped,
    AlreadyInstalled,
    /// <summary>
    /// Pending means the seed is left to try again on a later pass.
    /// </summary>
    Pending,
    NotFound,
    Applied,
    Failed
}
