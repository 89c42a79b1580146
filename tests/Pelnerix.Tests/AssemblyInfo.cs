using Xunit;

// The tests share one emulated registry, environment variables and local ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
