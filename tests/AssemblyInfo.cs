// The tests share the services, the display and the sample tester: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
