using Xunit;

// The stand-in HID device list and GlobalVars are static and shared by the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
