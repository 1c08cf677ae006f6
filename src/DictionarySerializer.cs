/*
 * Saves a dictionary to the file named by the SerializedDictPath setting and loads it back, using
 * DataContractSerializer over a list of DataItem key/value pairs rather than the dictionary
 * itself. DictionarySerializer copies the entries into that list when constructed, so later
 * changes to the source dictionary are not saved. Serialize then writes the list out.
 * DictionaryDeserialize reads the same file and rebuilds a dictionary, and both sides must use the
 * same TKey and TValue because the serializer is built for that exact list type.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization;
using System.Linq;

namespace PrilaLia
{
    class DictionarySerializer<TKey, TValue>
    {
        private List<DataItem<TKey, TValue>> tempdataitems;
        
        public DictionarySerializer(Dictionary<TKey, TValue> dict)
        {
            AddDictToList(dict);
        }

        private void AddDictToList(Dictionary<TKey, TValue> dict)
        {
            tempdataitems = new List<DataItem<TKey, TValue>>(dict.Count);
            foreach (TKey key in dict.Keys)
            {
                tempdataitems.Add(new DataItem<TKey, TValue>(key, dict[key]));
            }
        }
       
        public void Serialize()
        {
            
            
            string serializationFile = ConfigurationManager.AppSettings["SerializedDictPath"];
            
            // Creating the missing folder first lets the file be written below on a first run.
            if (!File.Exists(serializationFile))
            {
                FileInfo info = new FileInfo(serializationFile);
                // Directory.Create does nothing if the folder already exists.
                info.Directory.Create();               
            }
            // Written in memory first, so a failed write leaves the previous snapshot whole.
            using (MemoryStream stream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof(List<DataItem<TKey, TValue>>));

                // A failed write is logged and thrown on to the caller.
                try
                {                    
                    serializer.WriteObject(stream, tempdataitems);
                   
                }
                catch (Exception ex)
                {
                    Logging.Logger.LogInfo(ex);
                    throw;
                }
                // WriteAllBytes creates or overwrites the file, so each call replaces the earlier
                // snapshot with the copied entries.
                File.WriteAllBytes(serializationFile, stream.ToArray());
            }
        }
        
    }

    class DictionaryDeserialize<TKey, TValue>
    {
        public static Dictionary<TKey, TValue> Deserialize()
        {
            
            String serializationFile = ConfigurationManager.AppSettings["SerializedDictPath"];

            // Before the first snapshot there is nothing to read.
            if (!File.Exists(serializationFile))
                return new Dictionary<TKey, TValue>();

            // A file that does not hold a valid serialized list makes ReadObject throw, and
            // nothing here catches it.
            using (Stream stream = File.Open(serializationFile, FileMode.Open))
            {
                var serializer = new DataContractSerializer(typeof(List<DataItem<TKey, TValue>>));
                stream.Position = 0;
                List<DataItem<TKey, TValue>> clone = (List<DataItem<TKey, TValue>>)serializer.ReadObject(stream);

                return List2Dict(clone);
            }
        }

        private static Dictionary<TKey, TValue> List2Dict(List<DataItem<TKey, TValue>> clone)
        {
            Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
            TKey tmpkey;
            for (int i = 0; i < clone.Count(); i++)
            {
                var ritem = clone.ElementAt(i);
                tmpkey = ritem.Key;
                // When keys are duplicated, the first entry read is kept and later ones are
                // skipped instead of making Add throw.
                if (!dict.ContainsKey(tmpkey))
                {
                    dict.Add(tmpkey, ritem.Value);
                }
            }
            return dict;
        }
    }
         
       
    /// <summary>
    /// Because the class is marked Serializable rather than DataContract, DataContractSerializer
    /// writes its fields and rebuilds objects without calling the constructor.
    /// </summary>
    [Serializable()]
    class DataItem<TKey,TValue>
    {
        public TValue Value;
        public TKey Key;

        public DataItem(TKey key, TValue value)
        {
            this.Value = value;
            this.Key = key;
        }
    }
}
