/*
 * Gives value semantics to a derived type T: Equals, GetHashCode and the == and != operators work
 * from T's non-public instance fields, read by reflection. The hash is computed on first request
 * and reused afterwards.
 */
using System;
using System.Reflection;

namespace ValueObject
{
    public class ValueObject<T> : BaseViewModel, IEquatable<T> where T : ValueObject<T>
    {
        const BindingFlags PrivateUndInstanz = BindingFlags.Instance | BindingFlags.NonPublic;
        readonly FieldInfo[] fieldInfos;
        Int32? hashCode;

        /// <summary>
        /// The default field set is T's non-public instance fields; the other constructor takes a
        /// caller-supplied list.
        /// </summary>
        public ValueObject() : this(typeof(T).GetFields(PrivateUndInstanz))
        {
        }

        public ValueObject(FieldInfo[] fieldInfos)
        {
            this.fieldInfos = fieldInfos;
        }

        public Boolean Equals(T other)
        {
            if (other == (null))
                return false;

            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                Object otherValue = fieldInfo.GetValue(other);
                Object thisValue = fieldInfo.GetValue(this);
                // Two null values count as equal; a null on one side only makes the objects
                // unequal.
                if (otherValue == null)
                {
                    if (thisValue != null)
                        return false;
                }
                else if (otherValue.Equals(thisValue) == false)
                    return false;
            }

            return true;
        }
        /// <summary>
        /// An object that is not a T becomes null under as and compares unequal.
        /// </summary>
        public override Boolean Equals(object obj) => Equals(obj as T);

        public override Int32 GetHashCode()
        {
            if (hashCode.HasValue == false)
                CalculateHashCode();
            return hashCode.Value;
        }

        void CalculateHashCode()
        {
            int hash = 0;
            foreach (FieldInfo field in fieldInfos)
            {
                object value = field.GetValue(this);
                if (value != null)
                    hash = hash ^ value.GetHashCode();
            }
            hashCode = hash;
        }

        public static Boolean operator ==(ValueObject<T> firstObject, ValueObject<T> secondObject)
        {
            if ((object)firstObject == null)
                return ((object)secondObject == null);
            return firstObject.Equals(secondObject as T);
        }
        public static Boolean operator !=(ValueObject<T> firstObject, ValueObject<T> secondObject)
        {
            return !(firstObject == secondObject);
        }
    }
}
