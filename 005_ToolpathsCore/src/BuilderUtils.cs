/*
 * Merges parameter dictionaries and reads typed values from them. Values may arrive raw or wrapped
 * in Grasshopper goo.
 */
using System;
using System.Collections.Generic;

namespace Toolpaths.Core;

public static class BuilderUtils
{
    /// <summary>
    /// The result is case-insensitive, skips null inputs, and lets later dictionaries overwrite
    /// earlier keys. MergeParameters(defaults, overrides) therefore gives the overrides priority.
    /// </summary>
    public static Dictionary<string, object> MergeParameters(params Dictionary<string, object>[] dictionaries)
    {
        var combined = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

        foreach (var dict in dictionaries)
        {
            if (dict == null)
                continue;

            foreach (var kv in dict)
                combined[kv.Key] = kv.Value;
        }

        return combined;
    }

    /// <summary>
    /// Tries a direct type match, then the goo's ScriptVariable, then Convert.ChangeType, then a
    /// plain cast. A missing key or any exception returns defaultValue. For example, a double 3.7
    /// requested as int becomes 4 through ChangeType.
    /// </summary>
    public static T GetValue<T>(Dictionary<string, object> parameters, string key, T defaultValue)
    {
        object value;
        if (parameters != null && parameters.TryGetValue(key, out value))
            try
            {
                if (value is T direct)
                    return direct;

                if (value is Grasshopper.Kernel.Types.IGH_Goo goo)
                {
                    var inner = goo.ScriptVariable();
                    if (inner is T typed)
                        return typed;

                    if (inner is IConvertible)
                        return (T)Convert.ChangeType(inner, typeof(T));
                }

                if (value is IConvertible)
                    return (T)Convert.ChangeType(value, typeof(T));

                return (T)value;
            }
            catch
            {
                return defaultValue;
            }

        return defaultValue;
    }
}
