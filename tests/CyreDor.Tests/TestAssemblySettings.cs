using Xunit;

// Several test classes point HOME (and so %AppData%) at their own temporary folder, which is
// process-wide: the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
