using Xunit;

// The stand-in engine and the mod keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
