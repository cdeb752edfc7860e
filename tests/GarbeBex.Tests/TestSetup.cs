using Xunit;

// The add-in keeps its settings in one registry key and its data in one folder per user, so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
