/*
 * Pairs the incoming target of an entity with its pre-image so that each attribute can be read as
 * an old and new pair. The entity's identity comes from the pre-image when one is given, and
 * otherwise from the target. Both GetValue overloads pass the target and the pre-image to
 * EntityHelper. EntityHelper fills an ExtendedValue with the pre-image value as the old value and
 * the target value as the new one.
 */
namespace TuneMultiCheckBox.Utils
{
    using System;
    using System.Linq.Expressions;
    using Microsoft.Xrm.Sdk;
    using TuneMultiCheckBox;

    public class ExtendedEntity<TEntity> where TEntity : Entity, new()
    {
        private TEntity target;
        private TEntity preImage;

        public ExtendedEntity(TEntity target, TEntity preImage)
        {
            this.Target = target;
            this.PreImage = preImage;
        }

        public TEntity Target
        {
            get
            {
                return target;
            }

            private set
            {
                target = value;
            }
        }

        public TEntity PreImage
        {
            get
            {
                return preImage;
            }

            private set
            {
                preImage = value;
            }
        }

        public Guid? Id
        {
            get
            {
                // At least one of the pre-image or the target must be non-null. When both are
                // present, the pre-image's id wins.
                return (this.PreImage != null) ? this.PreImage.Id : this.Target.Id;
            }
        }

        public string LogicalName
        {
            get
            {
                return (this.PreImage != null) ? this.PreImage.LogicalName : this.Target.LogicalName;
            }
        }

        public EntityReference ToEntityReference()
        {
            return new EntityReference(this.LogicalName, this.Id ?? Guid.Empty);
        }

        /// <summary>
        /// The expression body must be a plain member access, and its name is lowercased to find
        /// the attribute.
        /// </summary>
        public ExtendedValue<T> GetValue<T>(Expression<Func<T>> propertyExpression)
        {
            return EntityHelper.GetExtendedValue<T>(this.Target, propertyExpression, this.PreImage);
        }

        /// <summary>
        /// The field name is also lowercased, so passing a mixed-case name still finds the
        /// attribute.
        /// </summary>
        public ExtendedValue<T> GetValue<T>(string fieldName)
        {
            return EntityHelper.GetExtendedValue<T>(this.Target, fieldName, this.PreImage);
        }        
    }
}
