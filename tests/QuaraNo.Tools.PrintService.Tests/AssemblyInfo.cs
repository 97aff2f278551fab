using Xunit;

// The service tests share the console, the working folder and Environment.ExitCode.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
