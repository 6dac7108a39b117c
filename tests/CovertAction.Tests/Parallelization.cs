// The program's start runs in-process with SDL and environment variables, which are one per process:
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
