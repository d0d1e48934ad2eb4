using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    [Table]
    class KeyValueItem
    {
        // Define ID: public property and database column.
        [Column(DbType = "INT NOT NULL Identity", IsDbGenerated = true, IsPrimaryKey = true, CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int ItemId
        {
            get;
            set;
        }

        // Define item key: public property and database column.
        [Column]
        public string ItemKey
        {
            get;
            set;
        }
 
        // Define item value: public property and database column.
        [Column]
        public string ItemValue
        {
            get;
            set;
        }
    }
}
