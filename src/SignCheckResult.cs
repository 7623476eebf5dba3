/*
 * Wraps a fixed list of signature results and reports whether they all pass. The list is copied
 * once in the constructor and exposed through read-only IList members; each mutating member, and
 * CopyTo, throws NotSupportedException. The three status flags and the implicit bool conversion
 * aggregate over all entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    /// <summary>
    /// Результат проверки подписи
    /// </summary>
    public class SignCheckResult : ISignCheckResult, IList<ISignInfo>
    {
        readonly List<ISignInfo> _list;

        public SignCheckResult(IEnumerable<ISignInfo> signs)
        {
            // Because of the copy, later changes to the caller's sequence do not show here; a null
            // sequence throws ArgumentNullException from the List constructor.
            _list = new List<ISignInfo>(signs);
        }

        IEnumerator<ISignInfo> IEnumerable<ISignInfo>.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<ISignInfo>)this).GetEnumerator();
        }

        void ICollection<ISignInfo>.Add(ISignInfo item)
        {
            throw new NotSupportedException();
        }

        void ICollection<ISignInfo>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<ISignInfo>.Contains(ISignInfo item)
        {
            return _list.Contains(item);
        }

        void ICollection<ISignInfo>.CopyTo(ISignInfo[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        bool ICollection<ISignInfo>.Remove(ISignInfo item)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        int IList<ISignInfo>.IndexOf(ISignInfo item)
        {
            return _list.IndexOf(item);
        }

        void IList<ISignInfo>.Insert(int index, ISignInfo item)
        {
            throw new NotSupportedException();
        }

        void IList<ISignInfo>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public ISignInfo this[int index]
        {
            get { return _list[index]; }
            set { throw new NotSupportedException(); }
        }

        public bool IsSignOk
        {
            // The count check matters because All returns true on an empty list, so with no
            // signatures each flag is false rather than true. One failing entry out of three makes
            // the flag false.
            get { return _list.Count > 0 && _list.All(s => s.IsSignOk); }
        }

        public bool IsSignValid
        {
            get { return _list.Count > 0 && _list.All(s => s.IsSignValid); }
        }

        public bool IsCertificateValid
        {
            get { return _list.Count > 0 && _list.All(a => a.IsCertificateValid); }
        }

        /// <summary>
        /// Lets a result be tested directly in an if; it reads IsSignOk, so result must not be
        /// null.
        /// </summary>
        public static implicit operator bool(SignCheckResult result)
        {
            return result.IsSignOk;
        }
    }
}
