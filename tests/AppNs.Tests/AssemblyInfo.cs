using Xunit;

// AppInfrastructure.Instance and MainForm.Instance are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
