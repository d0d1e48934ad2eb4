/*
 * Stores string key/value pairs in a LINQ to SQL database file in isolated storage through static
 * methods. Each method opens its own KeyValueItemDataContext, creates the database if it does not
 * exist yet, and disposes the context before returning, so no connection or tracked state carries
 * over between calls. Lookups enumerate the whole KeyValueItems table and compare keys in memory
 * instead of filtering in a query. Writes are limited only by checking the current size of the
 * database file.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    /// <summary>
    /// Result of SetLocalStorageItem, whose paths return either StorageDiskFull or
    /// StorageSaveSucess.
    /// </summary>
    enum StorageStatus
    {
        StorageDiskFull = -1,
        StorageSaveFail = 0,
        StorageSaveSucess = 1
    };

    class KeyValueDB
    {
        public static StorageStatus SetLocalStorageItem(string key, string value)
        {
            // The size is checked before writing and must exceed the limit to be refused, so the
            // write that crosses the limit still succeeds and only later writes return
            // StorageDiskFull. For example, with a 100-byte limit a 100-byte file still accepts a
            // write.
            long max_size = LocalStorageHelper.GetLocalStorageMaxSize();
            if (GetLocalStorageSize() > max_size)
                return StorageStatus.StorageDiskFull;

            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }
                // Every row with this key is marked for deletion, so duplicates go too. The
                // deletes and the insert below are applied together by the single SubmitChanges
                // call.
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {
                    if(item.ItemKey.Equals(key))
                    {
                        keyValueItemDataContext.KeyValueItems.DeleteOnSubmit(item); //delete old item
                    }
                }

                //save new key-value
                
                KeyValueItem newItem = new KeyValueItem 
                {                   
                    ItemKey = key,
                    ItemValue = value
                };

                //add the new item to the Items table
                keyValueItemDataContext.KeyValueItems.InsertOnSubmit(newItem);

                //save the new item to the database
                keyValueItemDataContext.SubmitChanges();
            }
            // Success is reported once SubmitChanges returns; an exception from it propagates to
            // the caller instead.
            return StorageStatus.StorageSaveSucess;
        }

        public static string GetLocalStorageItem(string key)
        {
            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }

                // Returns the first row whose key matches, so a missing key and a stored empty
                // value both yield an empty string.
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {
                    if (item.ItemKey.Equals(key))
                    {
                        return item.ItemValue;
                    }
                }
            }

            return string.Empty;
        }

        public static void DeleteLocalStorageItem(string key)
        {
            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {
                    if (item.ItemKey.Equals(key))
                    {
                        keyValueItemDataContext.KeyValueItems.DeleteOnSubmit(item); //delete old item
                    }
                }
                // SubmitChanges runs even when nothing matched, and then it has nothing to write.
                keyValueItemDataContext.SubmitChanges();
            }
        }

        public static int GetLocalStorageItemsCount()
        {
            int num = 0;

            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }
                // The count comes from enumerating every row rather than from a count query.
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {
                    ++num;
                }
            }

            return num;
        }

        public static void DeleteLocalStorageItemsAll()
        {
            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }
                // Rows are removed, but the database file itself is kept.
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {
                    keyValueItemDataContext.KeyValueItems.DeleteOnSubmit(item); //delete old item
                }
                keyValueItemDataContext.SubmitChanges();
            }
        }

        public static string GetAllKeys()
        {
            string allKeysString = string.Empty;
            
            bool isFirstItem = true;

            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }

                // Keys are joined with commas in enumeration order, so keys "a" and "b" give "a,b"
                // and an empty table gives an empty string. A key that itself contains a comma
                // cannot be told apart in the result.
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {
                    if (isFirstItem)
                    {
                        isFirstItem = false;
                    }
                    else
                    {
                        allKeysString += ",";
                    }
                    allKeysString += item.ItemKey;
                }
            }

            return allKeysString;
        }

        public static string GetKeyByIndex(int index)
        {
            int number = 0;

            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }

                // The index is a zero-based position in the table's enumeration order, which the
                // query does not sort. For example, index 1 over keys "a", "b", "c" gives "b", and
                // a negative or too large index gives an empty string.
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {
                    if (number == index)
                    {
                        return item.ItemKey;
                    }
                    ++number;
                }
            }

            return string.Empty;
        }
        
        public static long GetLocalStorageSize()
        {
            long size = 0;
            //Get the application's isolated storage independent storage for this domain.
            try
            {
                // Measures only the database file, and a missing file gives 0. Any exception is
                // swallowed, so a failure before the length is read also reports 0.
                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (iso.FileExists(KeyValueItemDataContext.DatabaseFileName))
                    {
                        using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(KeyValueItemDataContext.DatabaseFileName, FileMode.Open, iso))
                        {
                            size += fileStream.Length;
                            fileStream.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
 
            }

            return size;
        }

        public static void ShowAll()
        {
            using (KeyValueItemDataContext keyValueItemDataContext = new KeyValueItemDataContext(KeyValueItemDataContext.DBConnectionString))
            {
                if (keyValueItemDataContext.DatabaseExists() == false)
                {
                    //create a new database
                    keyValueItemDataContext.CreateDatabase();
                }

                // The loop body is empty, so the only effects are creating the database if needed
                // and reading all rows.
                foreach (KeyValueItem item in keyValueItemDataContext.KeyValueItems)
                {

                }
            }
        }
    }
}
