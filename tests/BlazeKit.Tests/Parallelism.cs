using Xunit;

// One test takes TELTATRO.XpsKit.dll away from the test folder, which every build needs: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
