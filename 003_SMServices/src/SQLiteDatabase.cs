using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;

using System.IO;
using System;


namespace SMServices
{
    internal class SQLiteDatabase
    {
        private string dbConnection;
        /// <summary>
        /// Schema version from the last InitDatabase call, shared by all instances and exposed
        /// through SchemaVersion; it stays 0 until InitDatabase runs.
        /// </summary>
        private static long _schemaVersion = 0;
        /// <summary>
        /// Version the code creates and upgrades to; the upgrade path adds any column whose VER_
        /// value is above a file's stored version.
        /// </summary>
        private const long SCHEMA_VERSION = 2;

        /// <summary>
        /// Locator for when DB is open
        /// </summary>
        public static string _dbPath = "";
        /// <summary>
        /// Held while DBRawPath reads the current user and builds the client-specific path.
        /// </summary>
        public static object _syncLock = new object();

        public SQLiteDatabase()
        {
            dbConnection = "Data Source=recipes.s3db";
        }
        public SQLiteDatabase(string inputFile)
        {
            dbConnection = String.Format("Data Source={0}", inputFile);
        }


        /// <summary>
        /// Return schema version of this version of StudyManager
        /// </summary>
        public static long SchemaVersion
        {
            get { return _schemaVersion; }
        }
        
        public static string EFConnectionString
        {
            get
            {
                // The metadata part names the model's conceptual, storage and mapping resources,
                // and the provider part wraps the plain SQLite connection string in single quotes
                // so its semicolons stay inside it.
                return string.Concat("metadata=res://*/DataModel.csdl|res://*/DataModel.ssdl|res://*/DataModel.msl;",
                    "provider=System.Data.SQLite;provider connection string='" + DBConnectionString + "'");
            }
        }

        /// <summary>
        /// The path comes from DBRawPath, so each client gets its own file, and it is quoted so
        /// spaces in it do not split the key; datetimeformat=Ticks makes System.Data.SQLite store
        /// DateTime values as tick counts.
        /// </summary>
        public static string DBConnectionString
        {
            get
            {
                // ensure journaling is set to WAL instead of rollback
                // so options are journal_mode=WAL;datetimeformat=Ticks
                // http://sqlite.org/wal.html
                // http://sqlite.org/c3ref/exec.html
                return "Data Source=\"" + DBRawPath + "\";Version=3;journal_mode=WAL;datetimeformat=Ticks";
            }
        }

        /// <summary>
        /// When the current user has a positive CurrentClientId, _&lt;id&gt; is inserted before the
        /// extension of _dbPath; otherwise _dbPath is returned as is. Example: _dbPath
        /// C:\data\store.db with client 7 gives C:\data\store_7.db.
        /// </summary>
        public static string DBRawPath
        {
            get
            {
                lock (_syncLock)
                {
                    int? clientId = null;
                    if (Utilities.CurrentUser != null && Utilities.CurrentUser.CurrentClientId > 0)
                    {
                        clientId = Utilities.CurrentUser.CurrentClientId;
                    }
                    string suffix = null;
                    if (clientId != null && clientId.Value > 0)
                    {
                        // alternate file name includes the client id appended
                        suffix = "_" + clientId.Value.ToString();
                    }

                    return null == suffix ? _dbPath :
                        Path.Combine(Path.GetDirectoryName(_dbPath), Path.GetFileNameWithoutExtension(_dbPath) + suffix + Path.GetExtension(_dbPath));
                }
            }
        }

        /// <summary>
        /// Create the base EF context class using the current database file path
        /// </summary>
        /// <returns>Constructed DataStoreEntities context, or NULL</returns>
        public static DataStoreEntities CreateEFContext(bool longLivedConnection = true)
        {
            // A missing file for the current client raises BadClientException rather than
            // returning null; null is returned only when building or opening the context throws.
            if (File.Exists(DBRawPath)) // db path set somehow
            {
                DataStoreEntities dse = null;
                try
                {
                    dse = new DataStoreEntities(EFConnectionString);
                    if (longLivedConnection)
                    {
                        // With longLivedConnection false the connection is left closed here, and
                        // the context opens it per operation as needed.
                        dse.Connection.Open(); // keep open until end of request
                    }
                    return dse;

                }
                catch (Exception)
                {
                    // The caller receives null and cannot dispose the context itself, so a context
                    // whose connection failed to open is released here.
                    if (dse != null) dse.Dispose();
                    return null;
                }
            }
            else
            {
                throw new BadClientException();
            }
        }

        /// <summary>
        /// Builds one ALTER TABLE ... ADD statement per column whose introduction version is above
        /// currentVersion, in column order. Example: SubjectAttribute with currentVersion 1 gives
        /// the single statement ALTER TABLE SubjectAttribute ADD SnapshotDate DATETIME; with
        /// currentVersion 2 it gives an empty array.
        /// </summary>
        private string[] GenerateUpdateScript(ITableInfo tableInfo, long currentVersion)
        {
            string table = tableInfo.GetName();

            var columns = tableInfo.GetColumns();
            var constraints = tableInfo.GetConstraints();
            var types = tableInfo.GetTypes();
            var versions = tableInfo.GetVersions();

            if (string.IsNullOrWhiteSpace(table))
                throw new ArgumentException("No table name specified");

            // The lists are read in parallel by index, so their counts must agree; versions is
            // indexed the same way and needs at least as many entries.
            if (columns.Count == 0 || columns.Count != types.Count || columns.Count != constraints.Count)
                throw new ArgumentException("Invalid column or type information specified");

            var output = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < columns.Count; ++i)
            {
                // A column counts as new only when its version is above the stored one; a column
                // equal to the stored version is taken as already present.
                if (versions[i] > currentVersion)
                {
                    sb.Append("ALTER TABLE ");
                    sb.Append(table);
                    sb.Append(" ADD ");

                    sb.Append(columns[i]);
                    sb.Append(" ");
                    sb.Append(types[i]);
                    if (!string.IsNullOrWhiteSpace(constraints[i]))
                    {
                        sb.Append(" ");
                        sb.Append(constraints[i]);
                    }

                    output.Add(sb.ToString());
                    // Cleared so each statement starts from an empty buffer.
                    sb.Clear();
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Builds a single CREATE TABLE IF NOT EXISTS statement listing every column regardless of
        /// version, followed by any table-level constraint. Example for Subject: CREATE TABLE IF
        /// NOT EXISTS Subject (Id INTEGER PRIMARY KEY AUTOINCREMENT, SubjectId TEXT UNIQUE, Name
        /// TEXT, RowVersion INTEGER). Because of IF NOT EXISTS, a table already in the file is left
        /// as it is.
        /// </summary>
        private string GenerateCreateScript(ITableInfo tableInfo)
        {
            string table = tableInfo.GetName();

            var columns = tableInfo.GetColumns();
            var constraints = tableInfo.GetConstraints();
            var types = tableInfo.GetTypes();

            if (string.IsNullOrWhiteSpace(table))
                throw new ArgumentException("No table name specified");

            if (columns.Count == 0 || columns.Count != types.Count || columns.Count != constraints.Count)
                throw new ArgumentException("Invalid column or type information specified");

            var sb = new StringBuilder();
            sb.Append("CREATE TABLE IF NOT EXISTS " + table + " (");
            for (int i = 0; i < columns.Count; ++i)
            {
                // The separator goes before every column but the first, so no trailing comma is
                // left.
                if (i > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(columns[i]);
                sb.Append(" ");
                sb.Append(types[i]);
                if (!string.IsNullOrWhiteSpace(constraints[i]))
                {
                    sb.Append(" ");
                    sb.Append(constraints[i]);
                }
            }

            // SQLite's CREATE TABLE syntax puts table-level clauses such as foreign keys after all
            // column definitions, so this is appended last.
            string tableSuffix = tableInfo.GetTableConstraints();
            if(!string.IsNullOrWhiteSpace(tableSuffix))
            {
                sb.Append(", ");
                sb.Append(tableSuffix);
            }
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Describes one table as four parallel lists indexed by column position, plus the table
        /// name and an optional table-level constraint clause; a blank constraint entry means the
        /// column has none.
        /// </summary>
        private interface ITableInfo
        {
            IList<string> GetTypes();
            IList<string> GetColumns();
            IList<string> GetConstraints();
            /// <summary>
            /// For each column, the schema version that introduced it, compared against the stored
            /// version when upgrading.
            /// </summary>
            IList<int> GetVersions();

            string GetName();
            string GetTableConstraints();
        }

        /// <summary>
        /// Subject table, holding an autoincrement Id, a unique SubjectId text and a name; all its
        /// columns are version 1, so the upgrade path never alters it.
        /// </summary>
        private class SubjectTable : ITableInfo
        {
            /// <summary>
            /// A static field rather than a const, read by the other tables when they build their
            /// foreign key to Subject.
            /// </summary>
            public static string NAME = "Subject";

            public const string COL_ID = "Id";
            public const string TYPE_ID = "INTEGER";
            private const string CONST_ID = "PRIMARY KEY AUTOINCREMENT";
            private const int VER_ID = 1;

            public const string COL_SUBID = "SubjectId";
            public const string TYPE_SUBID = "TEXT";
            private const string CONST_SUBID = "UNIQUE";
            private const int VER_SUBID = 1;

            public const string COL_NAME = "Name";
            public const string TYPE_NAME = "TEXT";
            private const string CONST_NAME = "";
            private const int VER_NAME = 1;

            public const string COL_ROWVERSION = "RowVersion";
            public const string TYPE_ROWVERSION = "INTEGER";
            private const string CONST_ROWVERSION = "";
            private const int VER_ROWVERSION = 1;

            public IList<string> GetTypes()
            {
                return Types;
            }

            public IList<string> GetColumns()
            {
                return Columns;
            }

            public IList<string> GetConstraints()
            {
                return Constraints;
            }

            public IList<int> GetVersions()
            {
                return Versions;
            }

            public string GetName()
            {
                return NAME;
            }

            public string GetTableConstraints()
            {
                return "";
            }

            /// <summary>
            /// The order in these four lists sets the column order in the CREATE statement; an
            /// entry added to one list must be added at the same position in the others.
            /// </summary>
            private static IList<string> Columns = new List<string>(new string[]
            {
                COL_ID
                , COL_SUBID
                , COL_NAME
                , COL_ROWVERSION
            });

            private static IList<string> Types = new List<string>(new string[]
            {
                TYPE_ID
                , TYPE_SUBID
                , TYPE_NAME
                , TYPE_ROWVERSION
            });

            private static IList<string> Constraints = new List<string>(new string[]
            {
                CONST_ID
                , CONST_SUBID
                , CONST_NAME
                , CONST_ROWVERSION
            });

            private static IList<int> Versions = new List<int>(new int[]
            {
                VER_ID
                , VER_SUBID
                , VER_NAME
                , VER_ROWVERSION
            });
        }


        /// <summary>
        /// Key/value attributes of a subject, linked through SubRef to Subject.Id. SnapshotDate is
        /// the only column with version 2, so it is the one column added when a version 1 file is
        /// upgraded.
        /// </summary>
        private class SubjectAttributeTable : ITableInfo
        {
            public static string NAME = "SubjectAttribute";

            public const string COL_ID = "Id";
            public const string TYPE_ID = "INTEGER";
            private const string CONST_ID = "PRIMARY KEY AUTOINCREMENT";
            private const int VER_ID = 1;

            public const string COL_SUBREF = "SubRef";
            public const string TYPE_SUBREF = "INTEGER";
            private const string CONST_SUBREF = "";
            private const int VER_SUBREF = 1;

            public const string COL_KEY = "Key";
            public const string TYPE_KEY = "TEXT";
            private const string CONST_KEY = "";
            private const int VER_KEY = 1;

            public const string COL_VALUE = "Value";
            public const string TYPE_VALUE = "TEXT";
            private const string CONST_VALUE = "";
            private const int VER_VALUE = 1;

            public const string COL_SNAPSHOTDATE = "SnapshotDate";
            public const string TYPE_SNAPSHOTDATE = "DATETIME";
            private const string CONST_SNAPSHOTDATE = "";
            private const int VER_SNAPSHOTDATE = 2;

            public IList<string> GetTypes()
            {
                return Types;
            }

            public IList<string> GetColumns()
            {
                return Columns;
            }

            public IList<string> GetConstraints()
            {
                return Constraints;
            }

            public IList<int> GetVersions()
            {
                return Versions;
            }

            public string GetName()
            {
                return NAME;
            }

            public string GetTableConstraints()
            {
                return BuildForeignKeyConstraint(COL_SUBREF, SubjectTable.NAME, COL_ID);
            }

            private static IList<string> Columns = new List<string>(new string[]
            {
                COL_ID
                , COL_SUBREF
                , COL_KEY
                , COL_VALUE
                , COL_SNAPSHOTDATE
            });

            private static IList<string> Types = new List<string>(new string[]
            {
                TYPE_ID
                , TYPE_SUBREF
                , TYPE_KEY
                , TYPE_VALUE
                , TYPE_SNAPSHOTDATE
            });

            private static IList<string> Constraints = new List<string>(new string[]
            {
                CONST_ID
                , CONST_SUBREF
                , CONST_KEY
                , CONST_VALUE 
                , CONST_SNAPSHOTDATE
            });

            private static IList<int> Versions = new List<int>(new int[]
            {
                VER_ID
                , VER_SUBREF
                , VER_KEY
                , VER_VALUE 
                , VER_SNAPSHOTDATE
            });
        }

        /// <summary>
        /// Records a sensor serial assigned to a subject between Start and End, linked through
        /// SubRef to Subject.Id; every column is version 1.
        /// </summary>
        private class SensorAllocationTable : ITableInfo
        {
            public static string NAME = "SensorAllocation";

            public const string COL_ID = "Id";
            public const string TYPE_ID = "INTEGER";
            private const string CONST_ID = "PRIMARY KEY AUTOINCREMENT";
            private const int VER_ID = 1;

            public const string COL_SUBREF = "SubRef";
            public const string TYPE_SUBREF = "INTEGER";
            private const string CONST_SUBREF = "";
            private const int VER_SUBREF = 1;

            public const string COL_SENSOR = "SensorSerial";
            public const string TYPE_SENSOR = "TEXT";
            private const string CONST_SENSOR = "";
            private const int VER_SENSOR = 1;

            public const string COL_START = "Start";
            public const string TYPE_START = "DATETIME";
            private const string CONST_START = "";
            private const int VER_START = 1;

            public const string COL_END = "End";
            public const string TYPE_END = "DATETIME";
            private const string CONST_END = "";
            private const int VER_END = 1;

            public const string COL_ROWVERSION = "RowVersion";
            public const string TYPE_ROWVERSION = "INTEGER";
            private const string CONST_ROWVERSION = "";
            private const int VER_ROWVERSION = 1;

            public IList<string> GetTypes()
            {
                return Types;
            }

            public IList<string> GetColumns()
            {
                return Columns;
            }

            public IList<string> GetConstraints()
            {
                return Constraints;
            }

            public IList<int> GetVersions()
            {
                return Versions;
            }

            public string GetName()
            {
                return NAME;
            }

            public string GetTableConstraints()
            {
                return BuildForeignKeyConstraint(COL_SUBREF, SubjectTable.NAME, COL_ID);
            }

            private static IList<string> Columns = new List<string>(new string[]
            {
                COL_ID
                , COL_SUBREF
                , COL_SENSOR
                , COL_START
                , COL_END
                , COL_ROWVERSION
            });

            private static IList<string> Types = new List<string>(new string[]
            {
                TYPE_ID
                , TYPE_SUBREF
                , TYPE_SENSOR
                , TYPE_START
                , TYPE_END
                , TYPE_ROWVERSION
            });

            private static IList<string> Constraints = new List<string>(new string[]
            {
                CONST_ID
                , CONST_SUBREF
                , CONST_SENSOR
                , CONST_START
                , CONST_END
                , CONST_ROWVERSION
            });

            private static IList<int> Versions = new List<int>(new int[]

            {
                VER_ID
                , VER_SUBREF
                , VER_SENSOR
                , VER_START
                , VER_END
                , VER_ROWVERSION
            });
        }

        /// <summary>
        /// Example: (SubRef, Subject, Id) gives FOREIGN KEY(SubRef) REFERENCES Subject(Id).
        /// </summary>
        private static string BuildForeignKeyConstraint(string foreignColumn, string foreignTable, string primaryColumn)
        {
            return "FOREIGN KEY(" + foreignColumn + ") REFERENCES " + foreignTable + "(" + primaryColumn + ")";
        }


        public long GetSchemaVersion(SQLiteConnection connection)
        {
            using (SQLiteCommand sql_cmd = new SQLiteCommand("PRAGMA user_version", connection))
                return (long) sql_cmd.ExecuteScalar();
        }

        public void SetSchemaVersion(SQLiteConnection connection, long schemaVersion = SCHEMA_VERSION)
        {
            ExecuteNonQuery(connection, "PRAGMA user_version=" + schemaVersion);
        }

        public int ExecuteNonQuery(SQLiteConnection conn, string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar(SQLiteConnection conn, string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                return cmd.ExecuteScalar();
        }

        /// <summary>
        /// The returned reader keeps the connection busy until the caller disposes it.
        /// </summary>
        public SQLiteDataReader ExecuteQuery(SQLiteConnection conn, string sql)
        {
            SQLiteCommand cmd = new SQLiteCommand(sql, conn);
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Current status of database, used to determine where to continue app from
        /// </summary>
        public enum DatabaseStatus
        {
            /// <summary>
            /// Database is open and verified usable
            /// </summary>
            Opened
            /// <summary>
            /// Database file was created
            /// </summary>
            , Created
            /// <summary>
            /// Database was successfully upgraded from older version to newest
            /// </summary>
            , Upgraded
            /// <summary>
            /// Database creation or upgrade failed
            /// </summary>
            , Failed
        }

        /// <summary>
        /// Points the shared path at dbFile, opens the client's file and brings its schema to
        /// SCHEMA_VERSION, reporting what happened. Opened means the stored version already
        /// matched, Created means user_version was 0 and all tables were created, and Upgraded
        /// means newer columns were added to an older file. Only SQLiteException maps to Failed;
        /// other exceptions propagate to the caller.
        /// </summary>
        public DatabaseStatus InitDatabase(string dbFile, out long schemaVersion)
        {
            // assume open an old database
            schemaVersion = 0;

            DatabaseStatus status = DatabaseStatus.Failed;
            // Set before the connection string is built, because DBConnectionString derives its
            // path from _dbPath and the current client.
            _dbPath = dbFile;

            using (SQLiteConnection conn = new SQLiteConnection(DBConnectionString))
            {
                try
                {
                    do
                    {
                        // Opening a file that does not exist creates an empty one, whose
                        // user_version of 0 sends it down the create branch.
                        conn.Open();

                        status = DatabaseStatus.Opened;

                        schemaVersion = GetSchemaVersion(conn);
                        // Example: a stored 0 takes the create branch and a stored 1 the upgrade
                        // branch, while a stored 2 skips both and leaves the status at Opened.
                        if (schemaVersion < 1 ||
                            schemaVersion != SCHEMA_VERSION)
                        {
                            var tables = new ITableInfo[]
                            {
                                new SubjectTable()
                                , new SubjectAttributeTable()
                                , new SensorAllocationTable()
                            };

                            if (schemaVersion < 1)
                            {
                                // either first run or user opened a pre V2 database

                                foreach (var tableInfo in tables)
                                {
                                    var sql = GenerateCreateScript(tableInfo);

                                    using (SQLiteCommand query = new SQLiteCommand(sql, conn))
                                        query.ExecuteNonQuery();
                                }

                                status = DatabaseStatus.Created;
                            }
                            else
                            {
                                foreach (var tableInfo in tables)
                                {
                                    // schemaVersion still holds the stored value here, so only
                                    // columns introduced after it are added.
                                    var upgrades = GenerateUpdateScript(tableInfo, schemaVersion);

                                    foreach (var sql in upgrades)
                                    {
                                        using (SQLiteCommand query = new SQLiteCommand(sql, conn))
                                            query.ExecuteNonQuery();
                                    }
                                }

                                status = DatabaseStatus.Upgraded;
                            }

                            // Stamped only after every statement has run, so an exception partway
                            // through leaves the stored version unchanged.
                            SetSchemaVersion(conn, SCHEMA_VERSION);

                            schemaVersion = SCHEMA_VERSION;
                        }
                    }
                    while (false);

                }
                catch (SQLiteException)
                {
                    // db not usable
                    status = DatabaseStatus.Failed;
                }
            }

            // Stored even when the status is Failed, so SchemaVersion then reports whatever was
            // read before the failure, or 0 if the file never opened.
            _schemaVersion = schemaVersion;

            return status;
        }
    }
}
