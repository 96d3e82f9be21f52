/*
 * A value-type record for one validation list entry, with equality and hashing based on its
 * definition id, its id and its locale-neutral value. The display text, the raw value, the index
 * and the resolver are left out of equality, so entries that differ only in how they are shown
 * compare as equal. An extension method tests for the all-null entry.
 */
using System;
using DataLayer.Extensions;

namespace DataLayer
{
    internal struct ValidationRecord
    {
        public int Index;
        public string Id;
        public object Display;
        public object Value; //This value is not to be shared. Use the NeutralValue instead
        public object NeutralValue; //This is a locale independent storage respresentation for use in the validation logic and stores.
        public IFieldResolver FieldResolver;
        public string ValidationDefId;
        public bool IsValidationConditionIgnored;

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // A boxed ValidationRecord passes this check, and any other type is unequal.
            if (obj.GetType() != GetType())
                return false;

            return Equals((ValidationRecord)obj);
        }

        private bool Equals(ValidationRecord other)
        {
            // The neutral values are compared with IsEqualValue and not reference equality.
            return string.Equals(ValidationDefId, other.ValidationDefId) && string.Equals(Id, other.Id) && NeutralValue.IsEqualValue(other.NeutralValue);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The same three members as Equals, combined with the multiplier 397, and
                // unchecked so that overflow wraps instead of throwing.
                var hashCode = ((ValidationDefId != null ? ValidationDefId.GetHashCode() : 0)*397)^(Id != null ? Id.GetHashCode() : 0);
                hashCode = (hashCode*397)^(NeutralValue != null ? NeutralValue.GetHashCode() : 0);
                return hashCode;
            }
        }
    }

    public static class ValidationExtensions
    {
        /// <summary>
        /// An entry counts as null only when its id and raw value are both null and its resolver is
        /// the null resolver.
        /// </summary>
        internal static bool IsNullRecord(this ValidationRecord validationRecord) => validationRecord.Id == null && validationRecord.Value == null && validationRecord.FieldResolver.IsNullFieldResolver();
    }
}
