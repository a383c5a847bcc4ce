/*
 * Wraps one SQLite connection so that rows derived from SQLiteTableBase can be read by Key, saved
 * as an update-or-insert, and queried with raw SQL, with each public call held on one shared lock.
 * SaveItem finds the stored row by Key, then by a nonzero ID, and copies that row's ID and RefNo
 * before updating; otherwise it inserts. Errors come back as sentinel results, so callers must
 * check them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace PxtDroidCore
{
    /// <summary>Base row: ID, the caller's Key and a unique RefNo given to every new row.</summary>
    public class SQLiteTableBase
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string Key { get; set; }
        public string RefNo { get; set; }
    }

    /// <summary>
    /// SQLite store used from bare threads: every call takes the same lock and reports failure by its
    /// result (0, default, empty list) rather than by throwing.
    /// </summary>
    public class DataAccessLayer
    {
        /// <summary>
        /// Every public method holds this lock, so calls from several threads never overlap on the
        /// single connection.
        /// </summary>
        readonly object dbLock = new object();

        public SQLiteConnection Database { get; }

        public DataAccessLayer(string dbPath, bool storeDateTimeAsTicks)
        {
            Database = new SQLiteConnection(dbPath, storeDateTimeAsTicks);
        }

        /// <summary>The row with this Key, or a new T with ID 0.</summary>
        public T GetItem<T>(string key) where T : SQLiteTableBase, new()
        {
            lock (dbLock)
            {
                try
                {
                    var table = Database.GetMapping<T>().TableName;
                    // The table name comes from the type's mapping, while the key is a bound
                    // parameter; a null key compares as NULL, matches no row and yields a new T.
                    return Database.Query<T>("SELECT * FROM \"" + table + "\" WHERE \"Key\" = ? LIMIT 1", key).FirstOrDefault() ?? new T();
                }
                catch (Exception)
                {
                    return new T();
                }
            }
        }

        /// <summary>Updates the row with the item's Key (or ID) or inserts it: 1 new row, 2 update, 0 failure.</summary>
        public int SaveItem<T>(T item) where T : SQLiteTableBase
        {
            if (item == null)
                return 0;
            lock (dbLock)
            {
                try
                {
                    var map = Database.GetMapping(item.GetType());
                    // Key wins over ID. Example: an item with Key "DbInfo" and ID 0, stored as row
                    // 3, takes ID 3, is updated and returns 2.
                    var row = FindRow(map, "Key", item.Key) ?? (item.ID != 0 ? FindRow(map, "ID", item.ID) : null);
                    if (row != null)
                    {
                        item.ID = row.ID;
                        // Without this copy, saving an item with no RefNo would blank the stored
                        // RefNo.
                        if (string.IsNullOrEmpty(item.RefNo))
                            item.RefNo = row.RefNo;
                        // An update that changes no row reports 0, the same as an exception.
                        return Database.Update(item) > 0 ? 2 : 0;
                    }
                    if (string.IsNullOrEmpty(item.RefNo))
                        item.RefNo = Guid.NewGuid().ToString("N");
                    return Database.Insert(item) > 0 ? 1 : 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        SQLiteTableBase FindRow(TableMapping map, string column, object value)
        {
            if (value == null)
                return null;
            // FindRow takes no lock itself; it relies on SaveItem's lock.
            return Database.Query(map, "SELECT * FROM \"" + map.TableName + "\" WHERE \"" + column + "\" = ? LIMIT 1", value)
                .FirstOrDefault() as SQLiteTableBase;
        }

        /// <summary>Rows changed, or -1 on failure.</summary>
        public int Execute(string sql, params object[] args)
        {
            lock (dbLock)
            {
                try
                {
                    return Database.Execute(sql, args);
                }
                catch (Exception)
                {
                    // -1 keeps a failure apart from a statement that changed 0 rows.
                    return -1;
                }
            }
        }

        public T ExecuteScalerValue<T>(string sql, params object[] args)
        {
            lock (dbLock)
            {
                try
                {
                    return Database.ExecuteScalar<T>(sql, args);
                }
                catch (Exception)
                {
                    // On failure this is default(T), which looks the same as a real 0 or null
                    // result.
                    return default(T);
                }
            }
        }

        public List<T> QueryRecords<T>(string sql, params object[] args) where T : new()
        {
            lock (dbLock)
            {
                try
                {
                    return Database.Query<T>(sql, args);
                }
                catch (Exception)
                {
                    // A failure looks the same as a query that found no rows.
                    return new List<T>();
                }
            }
        }
    }
}
