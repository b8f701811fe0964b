using Xunit;

// The Revit stand-in's session, task dialog log and the origin setting are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
