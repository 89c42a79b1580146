namespace pelnerix.Provisioning;

/// <summary>
/// Lifecycle state of a server-managed seed on this machine.
/// Pending: eligible to try; no install recorded for this push.
/// Applied: install succeeded for this push (or is considered current).
/// NotFound: target account not present on this machine (terminal per push).
/// Failed: an attempted install failed.
/// </summary>
public enum SeedStatus
{
    /// <summary>
    /// Pending is the start state for a new push stamp; the other three values are reached only for
    /// that stamp.
    /// </summary>
    Pending,
    Applied,
    NotFound,
    Failed
}
