/*
 * Rebuilds parent-child object links in place over a flat array of hierarchy rows, using the
 * property names and PropertyInfo objects held in CachedTableInfo.
 */
using System;
using System.Linq;
using System.Reflection;

namespace EntityFramework.Extensions
{
    internal static class InternalExtenders
    {
        internal static T[] refillHierarchy<T>(this T[] items, CachedTableInfo propInfo)
        {
            var propToParent = typeof(T).GetProperty(propInfo.FieldNameToParent);

            // Groups rows by their parent value, so map[pk] gives the children of the row with
            // that primary key. Rows whose parent value matches no key in the array are not
            // attached to anything.
            var map = items
                .GroupBy(p => propToParent.GetValue(p))
                .ToLookup(p => p.Key, p => p.ToArray());

            // The children collection is built with the first constructor whose first parameter is
            // generic, such as one taking an IEnumerable of children; the child array is passed to
            // it.
            var childsConstructor = propInfo.PropertyChilds.PropertyType.GetConstructors().FirstOrDefault(p => {
                var par = p.GetParameters().FirstOrDefault();
                return par != null && par.ParameterType.IsGenericType;
            });

            if (childsConstructor == null) {
                throw new NullReferenceException("No constructor found at: " + propInfo.PropertyChilds.Name);
            }


            foreach (var item in items) {
                var pkValue = propInfo.PropertyKey.GetValue(item);
                // A lookup returns an empty sequence for a missing key, so FirstOrDefault gives
                // null and a row without children keeps its current children value.
                var childItems = map[pkValue]?.FirstOrDefault();

                if (childItems != null) {
                    propInfo.PropertyChilds.SetValue(item, childsConstructor.Invoke(new[] { childItems }));
                    foreach (var childItem in childItems) {
                        // Sets each child's back-reference to its parent object.
                        propInfo.PropertyToParent.SetValue(childItem, item);
                    }
                }
            }

            return items;
        }
    }
}
