namespace TuneMultiCheckBox.Utils
{    
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using Microsoft.Xrm.Sdk;
    using TuneMultiCheckBoxPlugins.Utils;

    /// <summary>
    /// Reads typed field values from a plugin's incoming record and its optional earlier snapshot
    /// into an ExtendedValue.
    /// </summary>
    public static class EntityHelper
    {
        /// <summary>
        /// Only a bare property access such as () =&gt; x.Name is accepted. Any other expression
        /// body throws ArgumentException.
        /// </summary>
        public static ExtendedValue<T> GetExtendedValue<T>(this Entity entity, Expression<Func<T>> propertyExpression, Entity preImageEntity = null)
        {
            // Extract the property name from the expression.
            string propertyName = propertyExpression.ExtractPropertyName();

            // Process based on the property name.
            return entity.GetExtendedValue<T>(propertyName, preImageEntity);
        }

        /// <summary>
        /// The name is lowercased to match field logical names, e.g. "ParentAccountId" becomes
        /// "parentaccountid". OldValue stays default when there is no snapshot or the snapshot
        /// lacks the field. NewValue and IsSpecified stay default when entity is null.
        /// </summary>
        public static ExtendedValue<T> GetExtendedValue<T>(this Entity entity, string propertyName, Entity preImageEntity = null)
        {
            // Set the property name.
            string attributeName = propertyName.ToLower();

            // Create a reference to the returned item.
            ExtendedValue<T> result = new ExtendedValue<T>();
            
            // Check if a pre-image was specified.
            if (preImageEntity != null)
            {
                // Set the value of the reference.
                T value = default(T);

                // Check if the pre-entity contains the attribute.
                bool containsAttribute = preImageEntity.Contains(attributeName);

                // Check if the attribute is present.
                if (containsAttribute)
                {
                    // Extract the value.
                    value = EntityHelper.GetAttributeValue<T>(preImageEntity, attributeName);
                }

                // Set the result value.
                result.OldValue = value;
            }

            // Check if the entity is not null.
            if (entity != null)
            {
                // Check if the attribute is present.
                result.IsSpecified = entity.Contains(attributeName);

                // Set the value of the reference.
                T value = default(T);

                // Check if the attribute is present.
                if (result.IsSpecified)
                {
                    // Extract the value.
                    value = EntityHelper.GetAttributeValue<T>(entity, attributeName);
                }

                // Set the result value.
                result.NewValue = value;
            }

            // Return the result value.
            return result;
        }

        /// <summary>
        /// Nullable enums are read from an OptionSetValue. Generic enumerables are read from an
        /// EntityCollection and converted item by item. Every other type goes to the SDK's
        /// GetAttributeValue, and that includes non-nullable enums. A stored null gives default(T).
        /// A stored value of an unexpected type throws InvalidCastException.
        /// </summary>
        private static T GetAttributeValue<T>(Entity entity, string attributeName)
        {
            // Set the default result to default.
            T result = default(T);

            // Check if the entity contains the attribute.
            bool containsAttribute = entity.Contains(attributeName);

            // Check if the attribute is not present.
            if (!containsAttribute)
            {
                // Return the result.
                return result;
            }

            // Retrieve the underlying type of the property.
            Type propertyType = typeof(T);

            // Check if the type is nullable (enum).
            Type underlyingType = Nullable.GetUnderlyingType(propertyType);

            // Check if the property is an option set.
            if (underlyingType != null && underlyingType.IsEnum)
            {
                // Get the inner value.
                var innerValue = entity.Attributes[attributeName];

                // Check if the value is null.
                if (innerValue == null)
                {
                    // Return the default result.
                    return result;
                }

                // Set the value as an option set value.
                OptionSetValue optionSetValue = (OptionSetValue)innerValue;
                
                // Cast the value to the enum.
                return (T)Enum.ToObject(underlyingType, optionSetValue.Value);
            }
            // Check if the property type is an enumerable.
            else if (TypeHelper.IsGenericEnumerable(propertyType))
            {
                // Get the inner value.
                var innerValue = entity.Attributes[attributeName];

                // Check if the value is null.
                if (innerValue == null)
                {
                    // Return the default result.
                    return result;
                }

                // Get the entity type that is within the enumerable.
                Type entityType = TypeHelper.GetEnumerableType(propertyType);

                // Get the entity value.
                EntityCollection entityCollection = entity.GetAttributeValue<EntityCollection>(attributeName);

                // Check if the value is null.
                if (entityCollection == null || entityCollection.Entities == null)
                {
                    // Return the default result.
                    return result;
                }

                // Get the collection of entities.
                DataCollection<Entity> entities = entityCollection.Entities;

                // Create a new list of the correct type.
                Type collectionOfEntityType = typeof(List<>).MakeGenericType(entityType);
                // The list is built by reflection so it can be cast back to T. T must be a type a
                // List of the element type casts to, such as IEnumerable<Contact>, or the final
                // cast throws. An empty collection yields an empty list, not null.
                IList entityList = (IList)Activator.CreateInstance(collectionOfEntityType);

                // Get the method to cast the entity.
                MethodInfo castMethod = typeof(Entity).GetMethod("ToEntity");

                // Make the cast method a generic instance of the entity type.
                MethodInfo castMethodGeneric = castMethod.MakeGenericMethod(entityType);

                // Go over all the entities.
                foreach (Entity e in entities)
                {
                    // ToEntity is generic, so it is called through the constructed MethodInfo.
                    // Each item becomes an instance of the element type.
                    object tempEntity = castMethodGeneric.Invoke(e, null);

                    // Add the entity to the entity list.
                    entityList.Add(tempEntity);
                }
                                
                // Cast the value to the correct type.
                return (T)entityList;
            }

            // Retrieve the property value.
            return entity.GetAttributeValue<T> (attributeName);
        }
    }
}
