// The tests share one display and start real processes, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
