/*
 * Opens the app's SQLite database at a fixed path under the documents folder and brings its schema
 * up to version 3. The version is kept in a DbInfo row keyed "DbInfo". InitializeDb reads that row
 * and then creates tables step by step, so that each older version ends at 3.
 */
using System;
using System.IO;

using SQLite;
using PxtDroidCore;

namespace AppLib
{
    public class InstituteDal : DataAccessLayer
	{
        public InstituteDal() : base(GetDbFilePath(), false) { }

		/// <summary>
		/// Creates the hidden folder when it is missing, so the base constructor receives a path
		/// whose directory exists.
		/// </summary>
		public static string GetDbFilePath() {
            var docFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".nspStrg");
            if (!Directory.Exists(docFolder))
                Directory.CreateDirectory(docFolder);
            var path = Path.Combine(docFolder, ".dtBaseNsp");
            return path;
        }

		public bool InitializeDb()
		{
            var dbInfo = new DbInfo();
            // A missing or unreadable DbInfo row leaves version 0, which triggers full creation.
            try {
                dbInfo = GetItem<DbInfo>("DbInfo");
            } catch (Exception) { }

            // A new database gets every table and index and jumps straight to 3, so the version-2
            // block below is skipped. Version 1 adds Post, sets 2, and then falls into that block,
            // so it goes 1 -> 2 -> 3.
            if (dbInfo.Version == 0) {
                Database.CreateTable<DownloadQueue>();
                // The true argument makes RefNo unique in each table, while the DateTime and
                // second Post indexes are non-unique.
                Database.CreateIndex("DownloadQueue", "RefNo", true);
                Database.CreateTable<Post>();
                Database.CreateIndex("Post", "RefNo", true);
                Database.CreateIndex("Post", new[] { "DateTime" }, false);
                Database.CreateIndex("Post", new[] { "UnreadableColumn" }, false);
                Database.CreateTable<PostFields>();
                Database.CreateIndex("PostFields", "RefNo", true);
                Database.CreateTable<SynchronizedUpdates>();
                Database.CreateIndex("SynchronizedUpdates", "RefNo", true);
                Database.CreateTable<SyncState>();
                Database.CreateIndex("SyncState", "RefNo", true);
                Database.CreateTable<SyncUpdate>();
                Database.CreateIndex("SyncUpdate", "RefNo", true);
                Database.CreateTable<DbInfo>();
                dbInfo.Key = "DbInfo";
                dbInfo.Version = 3;
                SaveItem(dbInfo);
            } else if (dbInfo.Version == 1) {
                Database.CreateTable<Post>();
                dbInfo.Version = 2;
                SaveItem(dbInfo);
            }

            if (dbInfo.Version == 2) {
                Database.CreateTable<SynchronizedUpdates>();
                Database.CreateTable<SyncUpdate>();
                dbInfo.Version = 3;
                SaveItem(dbInfo);
            }

            // Returns false on every path.
            return false;
        }
    }

    /// <summary>
    /// Holds the schema version; 0 means the schema has not been created yet.
    /// </summary>
    public class DbInfo : SQLiteTableBase
    {
        public DbInfo()
        {
            Version = 0;
        }

        public int Version { get; set; }
    }

    /// <summary>
    /// Table type that declares no members beyond those it inherits.
    /// </summary>
    public class DownloadQueue : SQLiteTableBase
    {
    }
}
