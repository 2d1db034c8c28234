using System;

namespace Garretor;

/// <summary>
/// Argument checks shared by the constructors.
/// </summary>
public static class Check
{
    /// <summary>
    /// Throws ArgumentNullException naming parameterName when value is null.
    /// </summary>
    public static void NotNull(object value, string parameterName)
    {
        if (value == null) throw new ArgumentNullException(parameterName);
    }
}
