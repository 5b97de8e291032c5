using Xunit;

// The engine stand-in, the proto data and the session are static, as in the game: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
