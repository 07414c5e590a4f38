using Xunit;

// The model keeps process-wide state (SystemAccess.TroubleShootFolder, the detected simulators),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
