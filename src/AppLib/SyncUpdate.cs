/*
 * A SQLite-backed record tied to a user and a public flag, with its retry count starting at zero.
 */
using PxtDroidCore;
using SQLite;

namespace AppLib
{
    public class SyncUpdate : SQLiteTableBase
    {
        public int RetryCount { get; set; }
        public bool IsPublic { get; set; }
        public string UserId { get; set; }

        public SyncUpdate()
        {
            RetryCount = 0;
        }
    }
}
