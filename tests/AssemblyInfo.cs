using Xunit;

// The parts share one process-wide runtime stand-in (settings, tile, UI thread), as on a phone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
