/*
 * Delegates for reflection caching: filling a type's member maps, and setting or getting member
 * values.
 */
using System;

namespace SimpleJson.Reflection
{
    public delegate void MemberMapLoader(Type type, SafeDictionary<string, CacheResolver.MemberMap> memberMaps);

    public delegate void SetHandler(object source, object value);

    public delegate object GetHandler(object source);
}
