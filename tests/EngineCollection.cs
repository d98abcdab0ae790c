namespace Tests;

/// <summary>
/// Tests that touch the engine stand-in's statics (objects, resources, the player loop) or CloudService run one at a
/// time, sharing one CloudService.
/// </summary>
[CollectionDefinition("Engine")]
public sealed class EngineCollection : ICollectionFixture<CloudServiceFixture> {}
