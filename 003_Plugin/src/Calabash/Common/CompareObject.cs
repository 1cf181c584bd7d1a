/*
 * Gives subclasses value equality: two objects are equal when they have the same runtime type and
 * their GetCompareValue sequences match item by item. The == and != operators follow the same
 * rule.
 */
using System.Collections.Generic;
using System.Linq;

namespace Calabash.Common
{
    public abstract class CompareObject
    {
        protected abstract IEnumerable<object> GetCompareValue();

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj is null) return false;
            if (GetType() != obj.GetType()) return false;

            var a = obj as CompareObject;
            return GetCompareValue().SequenceEqual(a.GetCompareValue());
        }

        public override int GetHashCode()
        {
            // Combines items in order as hash * 23 + item hash, starting from 17, with null
            // counted as 0. One null item gives 17 * 23 = 391.
            var hashCode = 17;
            foreach (var item in GetCompareValue())
                hashCode = (hashCode * 23) + (item != null ? item.GetHashCode() : 0);

            return hashCode;
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the instance Equals decides.
        /// </summary>
        private static bool Equals(CompareObject a, CompareObject b)
        {
            if (a is null && b is null)
                return true;
            if (!(a is null) && b is null)
                return false;
            if (a is null && !(b is null))
                return false;

            return a.Equals(b);
        }

        public static bool operator ==(CompareObject a, CompareObject b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(CompareObject a, CompareObject b)
        {
            return !Equals(a, b);
        }
    }
}
