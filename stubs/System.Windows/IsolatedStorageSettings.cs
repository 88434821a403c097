// Stand-in for System.IO.IsolatedStorage.IsolatedStorageSettings of Windows Phone 8: the app's
// key/value settings. They are kept as JSON in a file of the app's isolated store, so that they
// last between runs. Values are strings, numbers or booleans.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FILE_NAME = "__ApplicationSettings.json";
        private static IsolatedStorageSettings s_ApplicationSettings;
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FILE_NAME))
                {
                    return;
                }
                using (Stream stream = store.OpenFile(FILE_NAME, FileMode.Open, FileAccess.Read))
                using (JsonDocument document = JsonDocument.Parse(stream))
                {
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        m_Values[property.Name] = ToValue(property.Value);
                    }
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
                using (Stream stream = store.OpenFile(FILE_NAME, FileMode.Create, FileAccess.Write))
                {
                    JsonSerializer.Serialize(stream, m_Values);
                }
            }
        }

        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String: return element.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    long l;
                    if (element.TryGetInt64(out l)) return l;
                    return element.GetDouble();
                default: return null;
            }
        }
    }
}
