/*
 * Implements IDatabaseLayer by passing context creation, with its connection flag, and the schema
 * version, cast to int, through to SQLiteDatabase.
 */
using System.Data.SQLite;

namespace SMServices
{
    public class SQLiteDatabaseLayer : IDatabaseLayer
    {
        public DataStoreEntities CreateEFContext(bool longLivedConnection = true)
        {
            return SQLiteDatabase.CreateEFContext(longLivedConnection);
        }

        public int GetSchemaVersion()
        {
            return (int)SQLiteDatabase.SchemaVersion;
        }
    }
}
