// The tests start several game instances each; run one test at a time so a 2-core machine keeps up with their frames.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
