/*
 * Reads and writes members of loosely typed objects by name, treating dictionaries and plain
 * objects alike so that callers can walk models without knowing their concrete types.
 * GetPropertyValue and the setters share the same name rules: a case-insensitive lookup, with a
 * retry that drops underscores. Writes pass values through ConvertValue, which adapts numbers,
 * strings, sets, arrays and lists to the member's type. CreateListInstance and the CloneList
 * overloads build list objects of a requested type. EnumerateDictionary flattens dictionaries,
 * key/value collections or plain objects into name/value pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Moar.Server;

public static class MoarReflection
{
    /// <summary>
    /// IgnoreCase lets "maxbots" find a property named "MaxBots"; only public instance properties
    /// are seen.
    /// </summary>
    private const BindingFlags PropFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

    public static object? GetPropertyValue(object? target, params string[] names)
    {
        if (target == null)
            return null;

        var t = target.GetType();
        // Dictionaries are searched by key, not by property. First comes an exact key match for
        // each name in order, then a case-insensitive scan, so an exact match on any name wins
        // over a case-only match on an earlier one.
        if (target is IDictionary dict)
        {
            foreach (var name in names)
            {
                if (dict.Contains(name))
                    return dict[name];
            }
            foreach (var name in names)
            {
                foreach (DictionaryEntry entry in dict)
                {
                    if (string.Equals(entry.Key?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                        return entry.Value;
                }
            }
            // A missing key and a key holding null both return null.
            return null;
        }

        foreach (var name in names)
        {
            // Names are tried in the given order and the first that resolves wins. For "max_bots"
            // the retry looks up "maxbots", which with IgnoreCase matches a property "MaxBots".
            var prop = t.GetProperty(name, PropFlags);
            if (prop != null)
                return prop.GetValue(target);

            if (name.Contains('_'))
            {
                var noUnderscore = name.Replace("_", "");
                prop = t.GetProperty(noUnderscore, PropFlags);
                if (prop != null)
                    return prop.GetValue(target);
            }
        }
        return null;
    }

    public static bool TrySetPropertyValue(object? target, string name, object? value)
    {
        if (target is IDictionary dict)
        {
            try
            {
                // The non-generic indexer throws when the value does not fit a typed dictionary,
                // for example a double put into a Dictionary<string, int>. The catch then retries
                // with a converted value.
                dict[name] = value!;
                return true;
            }
            catch
            {
                try
                {
                    var dictType = target.GetType();
                    if (dictType.IsGenericType)
                    {
                        // The last generic argument is the value type of a Dictionary<TKey,
                        // TValue>; in the example above, ConvertValue turns 3.0 into 3.
                        var valueType = dictType.GetGenericArguments().LastOrDefault();
                        if (valueType != null)
                        {
                            var convertedValue = ConvertValue(value, valueType);
                            if (convertedValue != null)
                            {
                                dict[name] = convertedValue;
                                return true;
                            }
                        }
                    }
                }
                catch { }
                // Any failure in the retry, or a conversion that gives null, is reported as false
                // rather than thrown.
                return false;
            }
        }

        // A null target has no property, so it gives false.
        var prop = target?.GetType().GetProperty(name, PropFlags);
        // Uses the same underscore retry as GetPropertyValue, so reads and writes resolve the same
        // member.
        if (prop == null && name.Contains('_'))
            prop = target?.GetType().GetProperty(name.Replace("_", ""), PropFlags);
        if (prop == null || !prop.CanWrite)
            return false;

        var converted = ConvertValue(value, prop.PropertyType);
        // A non-null value whose conversion gives null cannot be stored in a value-type property,
        // so the write is refused.
        if (converted == null && value != null && !prop.PropertyType.IsClass)
            return false;
        try
        {
            // ConvertValue hands back the original value when it cannot convert, so a mismatched
            // type surfaces here as an exception and is returned as false.
            prop.SetValue(target, converted);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TrySetNestedPropertyValue(object? target, string path, object? value)
    {
        // For a path such as "a.b.c", the method reads a, then b, through GetPropertyValue and
        // sets c on the result. Empty or blank segments are dropped, so "a..b" is treated as
        // "a.b".
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return false;

        object? current = target;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            current = GetPropertyValue(current, parts[i]);
            // A missing or null intermediate stops the walk and reports false; nothing is created
            // along the way.
            if (current == null)
                return false;
        }

        return TrySetPropertyValue(current, parts[parts.Length - 1], value);
    }

    public static IList? GetListProperty(object? target, params string[] names)
    {
        // Returns null both when the member is missing and when it holds something that is not an
        // IList.
        return GetPropertyValue(target, names) as IList;
    }

    public static IList? CloneList(IList source, Type? targetType = null)
    {
        // Without a target type the copy has the source's own runtime type. Items are added as
        // they are, not converted.
        var type = targetType ?? source.GetType();
        var clone = CreateListInstance(type);
        foreach (var item in source)
            clone.Add(item);
        return clone;
    }

    /// <summary>
    /// Clone a managed List into a new list of the given list type.
    /// </summary>
    public static IList? CloneList(List<object?> source, Type listType)
    {
        var clone = CreateListInstance(listType);
        foreach (var item in source)
            clone.Add(item);
        return clone;
    }

    /// <summary>
    /// Creates a concrete List instance appropriate for the target property type.
    /// For interface properties (e.g., ISet&lt;string&gt;, IList&lt;string&gt;), we create
    /// a concrete List&lt;T&gt; with the right element type. For known concrete IList types,
    /// we try to instantiate them directly.
    /// </summary>
    public static IList? CreateListInstance(Type listType, IEnumerable? seed = null)
    {
        // A generic interface becomes a List<T> of its first type argument. IList<string> and
        // ISet<string> both give a List<string>, which fits the first but not the second.
        if (listType.IsInterface && listType.IsGenericType)
        {
            var elemType = listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
            var concreteType = typeof(List<>).MakeGenericType(elemType);
            var instance = (IList)Activator.CreateInstance(concreteType)!;
            if (seed != null)
                foreach (var item in seed)
                    instance.Add(item);
            return instance;
        }

        // If someone explicitly provided a concrete IList type, try that first
        if (typeof(IList).IsAssignableFrom(listType))
        {
            try
            {
                // Concrete list types with a parameterless constructor are used as they are.
                // Arrays are IList too but have no such constructor, so they throw here and end up
                // as a List<object?> below, because an array type is not generic.
                if (Activator.CreateInstance(listType) is IList byType)
                {
                    if (seed != null)
                        foreach (var item in seed)
                            byType.Add(item);
                    return byType;
                }
            }
            catch
            {
                // fallthrough: construct a generic List<T>
            }

            // Fallback: create a generic List<T> matching element type
            if (listType.IsGenericType)
            {
                var elemType = listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                var concreteType = typeof(List<>).MakeGenericType(elemType);
                try
                {
                    var instance = (IList)Activator.CreateInstance(concreteType)!;
                    if (seed != null)
                        foreach (var item in seed)
                            instance.Add(item);
                    return instance;
                }
                catch
                {
                    // fallthrough: just build a plain List<object>
                }
            }
        }

        // Every other type, including non-list types such as HashSet<T>, gets a List<object?>, so
        // each path returns a list.
        var list = new List<object?>();
        if (seed != null)
            foreach (var item in seed)
                list.Add(item);
        return list;
    }

    public static IList? CreateListInstance(IList existing, List<object?> items)
    {
        // The new list has the runtime type of existing, which is left unchanged.
        var type = existing.GetType();
        var list = CreateListInstance(type);
        foreach (var item in items)
            list.Add(item);
        return list;
    }

    public static bool SetListProperty(object? target, string propertyName, List<object?> items)
    {
        var prop = target?.GetType().GetProperty(propertyName, PropFlags);
        if (prop == null && propertyName.Contains('_'))
            prop = target?.GetType().GetProperty(propertyName.Replace("_", ""), PropFlags);
        if (prop == null || !prop.CanWrite)
            return false;

        // A set or array property, which the cloned list does not fit, gets the items converted
        // to its type. A type that still does not fit makes SetValue throw; that exception is not
        // caught.
        var list = CloneList(items, prop.PropertyType);
        // For example, a HashSet<string> property gets a List<object?> from CloneList, which it
        // does not accept, so ConvertValue builds the HashSet<string> from the items instead.
        prop.SetValue(target, prop.PropertyType.IsInstanceOfType(list) ? list : ConvertValue(items, prop.PropertyType));
        return true;
    }

    public static IEnumerable<(string Key, object? Value)> EnumerateDictionary(object? dict)
    {
        if (dict == null)
        {
            yield break;
        }

        // IDictionary path
        if (dict is IDictionary idict)
        {
            // A null key becomes an empty-string key.
            foreach (DictionaryEntry entry in idict)
                yield return (entry.Key?.ToString() ?? string.Empty, entry.Value);
            yield break;
        }

        // KeyValue-like collections (SPT generic models)
        if (dict is IEnumerable enumerable && dict.GetType() != typeof(string))
        {
            // Items count as entries only when they expose a non-empty Key, read through
            // GetPropertyValue. Only when no item does is the object read through its public
            // properties instead.
            bool found = false;
            foreach (var entry in enumerable)
            {
                var key = GetPropertyValue(entry, "Key")?.ToString();
                var value = GetPropertyValue(entry, "Value");
                if (!string.IsNullOrEmpty(key))
                {
                    found = true;
                    yield return (key!, value);
                }
            }
            if (found) yield break;
        }

        // Reflective public properties (builder-style models)
        var type = dict.GetType();
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in properties)
        {
            // Indexers need arguments that GetValue is not given here, so they are skipped.
            if (prop.GetIndexParameters().Length > 0)
                continue;
            var value = prop.GetValue(dict);
            yield return (prop.Name, value);
        }
    }

    public static Type? GetListElementType(Type? listType)
    {
        if (listType == null) return null;
        // The first generic argument is taken, so a Dictionary<TKey, TValue> yields TKey. A type
        // that is neither generic nor an array gives null.
        if (listType.IsGenericType)
            return listType.GetGenericArguments().FirstOrDefault();
        if (listType.IsArray)
            return listType.GetElementType();
        return null;
    }

    private static object? ConvertValue(object? value, Type targetType)
    {
        if (value == null) return null;

        // Fast-path: value is already compatible
        if (targetType.IsInstanceOfType(value)) return value;

        // Handle nullable and inner/underlying types
        var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // Numeric conversions
        try
        {
            // Checks use the underlying type, so an int? target is handled like int. Only these
            // pairs are converted by hand: int to double, double to float, double to int (a cast,
            // so 2.9 becomes 2) and int to long. Other pairs fall through to Convert.ChangeType.
            if (underlying == typeof(double))
            {
                if (value is int i) return (double)i;
            }
            if (underlying == typeof(float))
            {
                if (value is double d) return (float)d;
            }
            if (underlying == typeof(int))
            {
                if (value is double d) return (int)d;
            }
            if (underlying == typeof(long))
            {
                if (value is int i) return (long)i;
            }
            if (underlying == typeof(string))
            {
                return value.ToString();
            }
            if (underlying == typeof(HashSet<string>))
            {
                // Strings from an array, List or other enumerable of strings become a set, with
                // duplicates collapsed.
                if (value is string[] arr) return new HashSet<string>(arr);
                if (value is List<string> list) return new HashSet<string>(list);
                if (value is IEnumerable<string> en) return new HashSet<string>(en);
            }
            if (underlying == typeof(List<string>))
            {
                if (value is HashSet<string> hs) return hs.ToList();
            }

            // A set or an array cannot be filled as an IList, so it is built here from the items,
            // each converted to its element type.
            var elemType = GetListElementType(targetType);
            // Matches arrays, and types that a HashSet<T> fits but a List<T> does not, such as
            // ISet<T>. For example, a List<object?> {1.0, 2.0} aimed at int[] becomes int[] {1, 2}
            // through the double-to-int case for each item.
            if (value is IEnumerable seq && elemType != null && (targetType.IsArray
                || (targetType.IsAssignableFrom(typeof(HashSet<>).MakeGenericType(elemType))
                    && !targetType.IsAssignableFrom(typeof(List<>).MakeGenericType(elemType)))))
            {
                // An item that cannot be converted comes back unchanged. Array.Copy then throws
                // for it, and the outer catch turns that into returning the original value.
                var items = seq.Cast<object?>().Select(item => ConvertValue(item, elemType)).ToArray();
                var array = Array.CreateInstance(elemType, items.Length);
                Array.Copy(items, array, items.Length);
                return targetType.IsArray ? array : Activator.CreateInstance(typeof(HashSet<>).MakeGenericType(elemType), array);
            }

            // If both are lists, try to create a new list of the target element type
            if (value is IList valueList && targetType != typeof(string))
            {
                try
                {
                    var newList = CreateListInstance(targetType);
                    foreach (var item in valueList)
                        newList.Add(item);
                    return newList;
                }
                catch { }
            }

            // Generic convert via IConvertible
            return Convert.ChangeType(value, underlying);
        }
        catch
        {
            // Every failure returns the input unchanged, so callers cannot assume the result has
            // the target type.
            return value;
        }
    }
}
