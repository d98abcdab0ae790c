namespace Tests;

[CollectionDefinition(Name)]
public sealed class CloudCollection : ICollectionFixture<CloudServiceFixture>
{
    public const string Name = "Cloud";
}
