/*
 * Holds one attribute's value before and after a change, and reports whether the change set it,
 * altered it or cleared it. The old and new values are stored separately, and empty strings become
 * null on the way in. IsSpecified records whether the target carried the attribute at all. Value,
 * IsModified, IsSetToNull and IsNull all read from these three.
 */
namespace TuneMultiCheckBox.Utils
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using TuneMultiCheckBoxPlugins.Utils;

    public class ExtendedValue<T>
    {
        private T oldValue;
        private T newValue;

        public T OldValue
        {
            get
            {
                return this.oldValue;
            }

            set
            {
                // Check if the value is not null, the type is string and the value is empty.
                if (value != null && typeof(T) == typeof(string) && value.ToString() == string.Empty)
                {
                    // Turning an empty string into null makes an empty string and an absent string
                    // compare as equal in IsModified.
                    value = default(T);
                }

                this.oldValue = value;
            }
        }

        public T NewValue
        {
            get
            {
                return this.newValue;
            }

            set
            {
                // Check if the value is not null, the type is string and the value is empty.
                if (value != null && typeof(T) == typeof(string) && value.ToString() == string.Empty)
                {
                    value = default(T);
                }

                this.newValue = value;
            }
        }

        public bool IsSpecified { get; set; }

        public T Value
        {
            get
            {
                // Falls back to the pre-image value when the target lacks the attribute, so an
                // untouched field still reads as its stored value.
                return this.IsSpecified ? this.NewValue : this.OldValue;
            }
        }

        public bool IsModified
        {
            get
            {
                // An attribute absent from the target counts as unchanged, whatever the pre-image
                // holds.
                if (!this.IsSpecified)
                {
                    return false;
                }

                if (this.NewValue == null)
                {
                    return this.OldValue != null;
                }

                if (this.OldValue == null)
                {
                    return true;
                }

                Type type = typeof(T);
                // Entity lists are compared only by their sets of ids, ignoring order and repeats.
                // For example, old [A,B] and new [B,A] give no change, while old [A] and new [A,C]
                // leave C, so the value is modified.
                if (TypeHelper.IsGenericEnumerable(type))
                {
                    List<Guid> oldValueIds = ((IEnumerable)this.OldValue).Cast<Entity>().Select(r => r.Id).ToList();
                    List<Guid> newValueIds = ((IEnumerable)this.NewValue).Cast<Entity>().Select(r => r.Id).ToList();
                    var changes = oldValueIds.Except(newValueIds).Union(newValueIds.Except(oldValueIds));
                    return changes.Any();
                }

                // Both values are non-null by this point, so this is a plain Equals comparison.
                return !this.NewValue.Equals(this.OldValue);
            }
        }

        public bool IsSetToNull
        {
            get
            {
                // True only when the target carries the attribute explicitly as null or as an
                // empty string. IsNull, by contrast, is also true for an absent attribute with no
                // old value.
                return this.IsSpecified && this.NewValue == null;
            }
        }

        public bool IsNull
        {
            get
            {
                return this.Value == null;
            }
        }
    }
}
