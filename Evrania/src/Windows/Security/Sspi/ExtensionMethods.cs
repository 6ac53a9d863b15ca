using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Evrania.Windows.Security.Sspi
{
    public static class ExtensionMethods
    {
        private static readonly int SizeOfIntPtr = Marshal.SizeOf(typeof(IntPtr));

        /// <summary>
        /// Improved IntPtr.Add. This method handles the 32 bit and 64 bit cases.
        /// </summary>
        /// <param name="ptr">Input pointer.</param>
        /// <param name="value">Value.</param>
        /// <returns>Pointer + value.</returns>
        public static IntPtr Add(this IntPtr ptr, int value)
        {
            // Pointer width is read once at type load; only 4 and 8 bytes are handled, any other
            // size throws NotSupportedException. On x86 the sum goes through ToInt32, so an
            // address past Int32.MaxValue throws OverflowException instead of wrapping.
            switch (SizeOfIntPtr)
            {
                case 4: // x86
                    return new IntPtr(ptr.ToInt32() + value);
                case 8: // x64
                    return new IntPtr(ptr.ToInt64() + value);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// IntPtr.PtrToStructure with built-in cast.
        /// </summary>
        /// <param name="ptr">Input pointer.</param>
        public static T PtrToStructure<T>(this IntPtr ptr) where T : struct
        {
            // Copies the unmanaged bytes into a new managed struct; the caller still owns and must
            // free the native buffer.
            return (T) Marshal.PtrToStructure(ptr, typeof(T));
        }

        /// <summary>
        /// Indicates whether a specified string is null, empty, or consists only of white-space characters.
        /// </summary>
        /// <param name="value">The string to test.</param>
        /// <returns>true if the value parameter is null or IsNullOrEmpty, or if value consists exclusively of white-space characters.</returns>
        public static bool IsNullOrWhiteSpace(string value)
        {
            if (value == null)
                return true;

            // Trim removes the same Unicode white-space as string.IsNullOrWhiteSpace, so "  \t"
            // returns true, but it allocates a trimmed copy each call.
            return value.Trim().Length == 0;
        }
    }
}
