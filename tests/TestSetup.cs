using Xunit;

// The stand-in engine keeps one world (objects, time, scenes, prefs) for the process, so the tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
