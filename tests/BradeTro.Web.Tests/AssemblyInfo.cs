// The console factories set process environment variables before their host starts, so the test
// classes must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
