// Wallets, settings and guards are process-wide singletons on one data folder: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
