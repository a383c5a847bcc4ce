/*
 * Checks that InstituteDal.InitializeDb builds the SQLite schema in the shared database file, both
 * from an empty file and from a database that holds only a version-1 DbInfo row. Each test deletes
 * the file through FreshDatabase and keeps its own connection to the same path, so it can see what
 * InitializeDb wrote by querying sqlite_master.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppLib;
using SQLite;
using Xunit;

namespace Tests
{
    public class InstituteDalTests : IClassFixture<TestHost>
    {
        /// <summary>
        /// Each of these six data tables must end up with exactly one unique index over RefNo,
        /// while DbInfo is only checked for existence.
        /// </summary>
        static readonly string[] Tables = { "DownloadQueue", "Post", "PostFields", "SynchronizedUpdates", "SyncState", "SyncUpdate" };

        public InstituteDalTests(TestHost host) { }

        /// <summary>
        /// Deleting the file first means every test starts from an empty database; the caller owns
        /// the returned connection and must dispose it.
        /// </summary>
        static SQLiteConnection FreshDatabase()
        {
            File.Delete(InstituteDal.GetDbFilePath());
            return new SQLiteConnection(InstituteDal.GetDbFilePath());
        }

        static HashSet<string> TableNames(SQLiteConnection db)
        {
            return db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToHashSet();
        }

        [Fact]
        public void FreshDatabaseGetsEveryTableWithIndexesAtVersion3()
        {
            using (var db = FreshDatabase())
            {
                new InstituteDal().InitializeDb();

                // Subset passes as long as all these tables are present, so extra tables do not
                // fail the test.
                Assert.Subset(TableNames(db), Tables.Append("DbInfo").ToHashSet());
                foreach (var table in Tables)
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND tbl_name = ? AND sql LIKE 'CREATE UNIQUE INDEX%' AND sql LIKE '%RefNo%'", table));
                var postIndexes = db.QueryScalars<string>("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = 'Post'");
                Assert.Contains(postIndexes, s => s.Contains("\"DateTime\""));
                Assert.Contains(postIndexes, s => s.Contains("\"UnreadableColumn\""));
                Assert.Equal(3, db.ExecuteScalar<int>("SELECT Version FROM DbInfo WHERE [Key] = 'DbInfo'"));
            }
        }

        [Fact]
        public void Version1DatabaseIsUpgradedTo3()
        {
            using (var db = FreshDatabase())
            {
                // Seeds a version-1 database in which only DbInfo exists, so InitializeDb has to
                // add the missing tables, raise the version to 3 and keep a single DbInfo row.
                db.CreateTable<DbInfo>();
                db.Insert(new DbInfo { Key = "DbInfo", RefNo = "r1", Version = 1 });

                new InstituteDal().InitializeDb();

                Assert.Subset(TableNames(db), new HashSet<string> { "Post", "SynchronizedUpdates", "SyncUpdate" });
                Assert.Equal(3, db.ExecuteScalar<int>("SELECT Version FROM DbInfo WHERE [Key] = 'DbInfo'"));
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM DbInfo"));
            }
        }
    }
}
