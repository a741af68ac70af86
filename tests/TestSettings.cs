using Xunit;

// The XPort scan target and the stand-in's CPM port 80 are shared by the network tests: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
