/*
 * Maps the KeyValueItems table onto a database file in isolated storage.
 */
using System.Data.Linq;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    class KeyValueItemDataContext : DataContext
    {
        /// <summary>
        /// DBConnectionString is built from this name once, at type initialization, so later
        /// changes to the name do not reach it.
        /// </summary>
        public static string DatabaseFileName = "PelraLorKeyValueItems.sdf";

        // Specify the connection string as a static.
        public static string DBConnectionString = "Data Source=isostore:/" + DatabaseFileName;

        //定义上面Table属性的变量
        public Table<KeyValueItem> KeyValueItems;


        //加载数据的构造方法
        public KeyValueItemDataContext(string connectionString) : base(connectionString) 
        {

        }
    }
}
