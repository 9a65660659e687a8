// The agents built by these tests share process-wide state (LiteDB's global mapper, the drive
// registry under the user's folder), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
