using Xunit;

// The tests share Mono's registry files and the feed's port, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
