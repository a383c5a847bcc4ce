using PxtDroidCore;

namespace AppLib
{
    /// <summary>A stored message. Type 1 text, 2 file or image, 3 rating; Direction 1 received.</summary>
    public class Post : SQLiteTableBase
    {
        System.DateTime postedAt;

        public int Type { get; set; }
        public int Direction { get; set; }
        /// <summary>-6 file not fetched, -5 queued, -4 downloading, -2 ready, -1 failed/cancelled, 0..99 progress.</summary>
        public int State { get; set; }
        public string Version { get; set; }
        public System.DateTime PostedAt
        {
            get { return postedAt; }
            set { postedAt = value; DateTime = value; }
        }
        public System.DateTime ReceivedAt { get; set; }
        /// <summary>Sort column of the message list (indexed); follows PostedAt.</summary>
        public System.DateTime DateTime { get; set; }
        public string UnreadableColumn { get; set; }
        public bool IsRead { get; set; }
        public bool IsRatingEnabled { get; set; }
        public string TxtEncoding { get; set; }
        public string Txt { get; set; }
        public string PostedByUser { get; set; }
        public string PostedBy { get; set; }
        public int Visibility { get; set; }
        public string ResId { get; set; }
        public string ResName { get; set; }
        public string FileSizeText { get; set; }
        public string LocalImageFileName { get; set; }
        public string FileExtension { get; set; }
        public int AudioDurationInMs { get; set; }
    }

    public class PostFields : SQLiteTableBase
    {
        public string FileChecksum { get; set; }
    }

    /// <summary>Every event key already queued, so an event seen again is not queued twice.</summary>
    public class SynchronizedUpdates : SQLiteTableBase
    {
        public bool IsPublic { get; set; }
    }
}
