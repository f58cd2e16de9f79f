using Xunit;

// The tests share this machine's EDN configuration folder, ports and the device manager singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
