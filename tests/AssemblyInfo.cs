using Xunit;

// The engine stand-in keeps its world, clock and PlayerPrefs in statics: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
