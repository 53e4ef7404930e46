using Xunit;

// The stand-in engine is one static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
