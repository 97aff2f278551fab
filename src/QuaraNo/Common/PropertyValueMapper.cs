using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace QuaraNo.Common
{
    /// <summary>
    /// Maps Values to Properties and updates the given class model for UpdateModel() Method
    /// </summary>
    /// <typeparam name="TDestination"></typeparam>
    /// <typeparam name="TSource"></typeparam>
    public class PropertyValueMapper<TDestination, TSource>
        where TDestination : class
        where TSource : class
    {
        public delegate object GetPropertyValueDelegate(TSource model);

        private Dictionary<PropertyInfo, GetPropertyValueDelegate> updateCalls = new Dictionary<PropertyInfo, GetPropertyValueDelegate>();

        /// <summary>
        /// Registers a Function that Returns a Value used to update the Specified Property
        /// </summary>
        /// <param name="action"></param>
        /// <param name="getValue"></param>
        /// <returns></returns>
        public PropertyValueMapper<TDestination, TSource> Register<TProperty>(Expression<Func<TDestination, TProperty>> action, GetPropertyValueDelegate getValue)
        {
            var propertyInfo = GetPropertyInfo(action);
            if (propertyInfo == null)
            {
                throw new Exception("Property not found");
            }

            // Each property can be registered only once; Dictionary.Add throws on a second
            // registration.
            updateCalls.Add(propertyInfo, getValue);

            return this;
        }

        /// <summary>
        /// Updates a model with the previously registered properties
        /// and returns a value indicating that the model has changed
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="source"></param>
        /// <returns>true=member changed</returns>
        public bool UpdateModel(TDestination destination, TSource source)
        {
            int changed = 0;
            foreach (var call in updateCalls)
            {
                PropertyInfo destinationMember = call.Key;
                // A null delegate writes null into the property.
                var tmp = call.Value?.Invoke(source);
                // The change check uses object.Equals on boxed values, so a reference type without
                // value equality always counts as changed.
                bool isChanged = !Equals(call.Key.GetValue(destination), tmp);
                // Every property is written, even when its value is unchanged. The value is not
                // converted, so a type mismatch throws.
                destinationMember.SetValue(destination, tmp);
                if (isChanged)
                {
                    changed++;
                }
            }

            return changed > 0;
        }

        /// <summary>
        /// Gets a Properties PropertyInfo by Expression
        /// </summary>
        /// <typeparam name="TProperty"></typeparam>
        /// <param name="action"></param>
        /// <returns></returns>
        public PropertyInfo GetPropertyInfo<TProperty>(Expression<Func<TDestination, TProperty>> action)
        {
            return GetPropertyInfoExpression(typeof(TDestination), action);
        }

        /// <summary>
        /// Gets a Properties PropertyInfo by Expression for the given (sub)class
        /// </summary>
        /// <typeparam name="TProperty"></typeparam>
        /// <param name="type"></param>
        /// <param name="propertyLambda"></param>
        /// <returns></returns>
        protected virtual PropertyInfo GetPropertyInfoExpression<TProperty>(
            Type type,
            Expression<Func<TDestination, TProperty>> propertyLambda)
        {
            MemberExpression me = propertyLambda.Body as MemberExpression;
            if (me == null)
            {
                throw new ArgumentException(string.Format(
                    "Expression '{0}' refers to a method, not a property.",
                    propertyLambda.ToString()));
            }

            PropertyInfo member = me.Member as PropertyInfo;
            if (member == null)
            {
                throw new ArgumentException(string.Format(
                    "Expression '{0}' refers to a field, not a property.",
                    propertyLambda.ToString()));
            }

            // The property must be declared on TDestination or a base of it; a property reached
            // through a nested member path is rejected.
            if (type != member.ReflectedType && !type.IsSubclassOf(member.ReflectedType))
            {
                throw new ArgumentException(string.Format(
                    "Expression '{0}' refers to a property that is not from type {1}.",
                    propertyLambda.ToString(),
                    type));
            }

            return member;
        }
    }
}
