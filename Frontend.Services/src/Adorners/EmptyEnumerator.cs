/*
 * An enumerator over no items, shared through one instance. MoveNext always returns false, and
 * reading Current always throws.
 */
namespace Frontend.Services.Adorners
{
    using System;
    using System.Collections;

    class EmptyEnumerator : IEnumerator
    {
        public static readonly IEnumerator Instance = new EmptyEnumerator();

        /// <summary>
        /// Private, so Instance is the only object of this type.
        /// </summary>
        EmptyEnumerator()
        {
        }

        object IEnumerator.Current
        {
            get { throw new InvalidOperationException(); }
        }

        public void Reset()
        {
        }

        public bool MoveNext()
        {
            return false;
        }
    }
}
