using Xunit;

// The agent's service locator is one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
