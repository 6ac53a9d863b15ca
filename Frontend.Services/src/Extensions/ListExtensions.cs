using System.Collections;
using System.Linq;

namespace Frontend.Services.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// The items as text, separated by the separator.
        /// </summary>
        public static string Join(this IList list, string separator)
        {
            return string.Join(separator, list.Cast<object>());
        }
    }
}
