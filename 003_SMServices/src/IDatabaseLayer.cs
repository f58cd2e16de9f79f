namespace SMServices
{
    /// <summary>
    /// The service's store: Entity Framework contexts on it, and its schema version.
    /// </summary>
    public interface IDatabaseLayer
    {
        DataStoreEntities CreateEFContext(bool longLivedConnection = true);

        int GetSchemaVersion();
    }
}
