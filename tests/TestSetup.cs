using Xunit;

// The tests share the registry, the data folder and the stand-ins' description files: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
