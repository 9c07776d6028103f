// The factory sets process environment variables before its host starts, so test classes must
// not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
