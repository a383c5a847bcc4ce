/*
 * A SQLite-backed record of sync settings and progress, keeping separate source, sync token and
 * index token values for public and non-public data; new records start unmarked for sync.
 */
using System;
using PxtDroidCore;
using SQLite;

namespace AppLib
{
    public class SyncState : SQLiteTableBase
    {
        public int SyncIntervalInSec { get; set; }
        public System.DateTime LastSyncAt { get; set; }
        public string Source { get; set; }
        public string PublicSource { get; set; }
        public string LastSyncToken { get; set; }
        public string PublicLastSyncToken { get; set; }
        public bool IsMarkedToSync { get; set; }
        public string IndexToken { get; set; }
        public string PublicIndexToken { get; set; }

        public SyncState()
        {
            IsMarkedToSync = false;
        }
    }
}
