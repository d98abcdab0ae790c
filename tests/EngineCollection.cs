namespace Tests;

/// <summary>Tests that touch the engine stand-in's statics (objects, resources, the player loop) run one at a time.</summary>
[CollectionDefinition("Engine")]
public sealed class EngineCollection {}
