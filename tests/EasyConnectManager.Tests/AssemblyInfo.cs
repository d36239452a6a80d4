using Xunit;

// The data lists are singletons over fixed files in the data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
