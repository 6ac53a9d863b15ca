/*
 * Argument checks for the start of a method. Null values and null, empty or whitespace strings
 * throw ArgumentNullException. A non-null collection with no items throws
 * ArgumentOutOfRangeException.
 */
namespace Infrastructure.Services.Frameworks
{
    using System;
    using System.Collections;

    public static class Guard
    {
        public static void AgainstNull(string argumentName, object value)
        {
            if (value == null)
                throw new ArgumentNullException(argumentName);
        }

        public static void AgainstNullAndEmpty(string argumentName, string value)
        {
            // Whitespace-only text such as "  " fails too, also with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentNullException(argumentName);
        }

        public static void AgainstNullAndEmpty(string argumentName, ICollection value)
        {
            AgainstNull(argumentName, value);
            if (value.Count == 0)
                throw new ArgumentOutOfRangeException(argumentName);
        }
    }
}
