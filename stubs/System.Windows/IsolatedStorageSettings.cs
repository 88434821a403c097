// Stand-in for System.IO.IsolatedStorage.IsolatedStorageSettings of Windows Phone 8: the app's
// key/value settings. They are kept as JSON in a file of the app's isolated store, so that they
// last between runs. Values are strings, numbers or booleans, read and written by the SimpleJson
// replacement.
using System.IO;
using SimpleJson;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FILE_NAME = "__ApplicationSettings.json";
        private static IsolatedStorageSettings s_ApplicationSettings;
        private readonly JsonObject m_Values = new JsonObject();

        private IsolatedStorageSettings()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FILE_NAME))
                {
                    return;
                }
                using (StreamReader reader = new StreamReader(store.OpenFile(FILE_NAME, FileMode.Open, FileAccess.Read)))
                {
                    // Values read back come as the JSON replacement's types, so an int that was
                    // stored and saved returns as a long after a restart and TryGetValue<int> then
                    // gives false, whereas Windows Phone's own settings give back the type that
                    // was stored.
                    m_Values = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(reader.ReadToEnd());
                }
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (typeof(IsolatedStorageSettings))
                {
                    if (s_ApplicationSettings == null)
                    {
                        s_ApplicationSettings = new IsolatedStorageSettings();
                    }
                    return s_ApplicationSettings;
                }
            }
        }

        public object this[string key]
        {
            get { lock (m_Values) { return m_Values[key]; } }
            set { lock (m_Values) { m_Values[key] = value; } }
        }

        public void Add(string key, object value)
        {
            lock (m_Values) { m_Values.Add(key, value); }
        }

        public bool Contains(string key)
        {
            lock (m_Values) { return m_Values.ContainsKey(key); }
        }

        public bool Remove(string key)
        {
            lock (m_Values) { return m_Values.Remove(key); }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (m_Values)
            {
                object stored;
                if (m_Values.TryGetValue(key, out stored) && stored is T)
                {
                    value = (T)stored;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public void Save()
        {
            lock (m_Values)
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (StreamWriter writer = new StreamWriter(store.OpenFile(FILE_NAME, FileMode.Create, FileAccess.Write)))
                {
                    writer.Write(m_Values.ToString());
                }
            }
        }
    }
}
