using Xunit;

// AppPaths.DataDir, Api.BaseUrl and GameLicense.Dir are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
