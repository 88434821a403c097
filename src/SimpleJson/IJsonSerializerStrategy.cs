using System;

namespace SimpleJson
{
    // Interface for implementing custom JSON serialization
    public interface IJsonSerializerStrategy
    {
        /// <summary>
        /// Returns false when this strategy does not handle the input type.
        /// </summary>
        bool SerializeNonPrimitiveObject(object input, out object output);
        object DeserializeObject(object value, Type type);
    }
}
