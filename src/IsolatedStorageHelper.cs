/*
 * Keeps objects in the application's isolated storage settings as JSON strings. SaveObject
 * serializes with DataContractJsonSerializer under a key, GetObject reads the string back and
 * deserializes it as T, and DeleteObject drops the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    static class IsolatedStorageHelper
    {
        /// <summary>
        /// A missing key returns default(T), which is null for reference types. A stored string
        /// that does not match T makes the serializer throw.
        /// </summary>
        public static T GetObject<T>(string key)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                string jsonString = IsolatedStorageSettings.ApplicationSettings[key].ToString();
                return Deserialize<T>(jsonString);
            }

            return default(T);
        }

        public static void SaveObject<T>(string key, T objectToSave)
        {
            // Serialize uses the object's runtime type rather than T, and a null object throws
            // there because GetType is called on it.
            string jsonString = Serialize(objectToSave);
            IsolatedStorageSettings.ApplicationSettings[key] = jsonString;
        }

        public static void DeleteObject(string key)
        {
            IsolatedStorageSettings.ApplicationSettings.Remove(key);
        }

        private static string Serialize(object objectToSerialize)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(objectToSerialize.GetType());
                serializer.WriteObject(stream, objectToSerialize);
                // Rewinds to the first written byte; without this, ReadToEnd would start at the
                // end and return nothing.
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Turns the stored string into UTF-16 bytes in a memory stream and reads them as T.
        /// </summary>
        private static T Deserialize<T>(string jsonString)
        {
            // convert string to stream
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {

                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(T));
                T deserializedObject = (T)deserializer.ReadObject(stream);
                return deserializedObject;
            }
        }

    }
}
