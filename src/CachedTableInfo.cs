/*
 * Reads an entity class's data annotations by reflection. [Table] gives the table name and schema,
 * and the [Key] property gives the key column. A property of the entity's own type whose
 * [ForeignKey] names the parent column gives the parent, and the property whose [InverseProperty]
 * points back at it gives the children. Results are cached per type full name under a lock, and
 * the key property also backs a selector expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Reflection;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
namespace EntityFramework.Extensions
{
    /// <summary>
    /// Pairs an extent name with a list of field names.
    /// </summary>
    class SelectedFields
    {
        //for table name.field = af name...
        public readonly string ExtentName;
        public readonly string[] Fields;

        internal SelectedFields(string extentName, string[] fields)
        {
            this.ExtentName = extentName;
            this.Fields = fields;
        }
    }

    class CachedTableInfo
    {
        internal readonly string TableName;
        internal readonly string SchemaName;

        internal readonly PropertyInfo PropertyKey;
        internal readonly string FieldNameKey;

        internal readonly string FieldNameToParent;
        internal readonly PropertyInfo PropertyToParent;

        //for hierarchical data structures only
        internal readonly PropertyInfo PropertyChilds;

        readonly Type tableType;

        static readonly Dictionary<String, CachedTableInfo> cachedItems = new Dictionary<string, CachedTableInfo>();



        /// <summary>
        /// Column names are property names: FieldNameKey is the [Key] property's Name, not any
        /// column mapping.
        /// </summary>
        internal CachedTableInfo(Type tableType)
        {
            var table = tableType.GetCustomAttribute<TableAttribute>().throwIfNull("CachedTableInfo: Can't find [Table] attribute: " + tableType.FullName);

            this.tableType = tableType;
            TableName = table.Name;
            // Stays null when [Table] gives no schema, which FormatTable then leaves unqualified.
            SchemaName = table.Schema; 
            var properties = tableType.GetProperties();
            PropertyKey = properties.FirstOrDefault(p => p.GetCustomAttribute<KeyAttribute>() != null).throwIfNull("CachedTableInfo: Can't find [Key] attribute at table: " + tableType.Name);
            FieldNameKey = PropertyKey.Name;

            // The first property typed as the entity or a subclass is the parent navigation. Its
            // [ForeignKey] Name is the parent column, null when that attribute is missing, which
            // throwIfNotHierarchy rejects.
            var parent = properties.Select(p => p.PropertyType == tableType || p.PropertyType.IsSubclassOf(tableType) ? new { prop = p, value = p.GetCustomAttribute<ForeignKeyAttribute>()?.Name } : null).FirstOrDefault(p => p != null);

            if(parent!=null)
            {
                FieldNameToParent = parent.value;
                PropertyToParent = parent.prop;

                // Children are the first property whose [InverseProperty] names the parent
                // navigation; they are searched only when a parent was found.
                PropertyChilds = properties.Select(p =>
                {
                    var inverseProperty = p.GetCustomAttribute<InversePropertyAttribute>();
                    if (inverseProperty == null || inverseProperty.Property != parent.prop.Name)
                        return null;
                    return p;

                }).FirstOrDefault(p => p != null);

            }
        }

        internal void throwIfNotHierarchy()
        {
            if (FieldNameToParent == null)
                throw new NotImplementedException("Can't found [ForeignKey] Parent property");
            if (PropertyChilds == null)
                throw new NotImplementedException("Can't found [InverseProperty] Childs property");

        }

        /// <summary>
        /// Builds under the lock, so each type is built once; a constructor exception leaves
        /// nothing cached, and the next call retries.
        /// </summary>
        internal static CachedTableInfo Get(Type tableType)
        {
            string key = tableType.FullName;
            lock (cachedItems)
            {
                CachedTableInfo result;
                if (!cachedItems.TryGetValue(key, out result))
                    cachedItems.Add(key, result = new CachedTableInfo(tableType));

                return result;
            }
        }
        /// <summary>
        /// Picks the first generic Expression.Lambda with one type argument and two parameters;
        /// either such overload accepts the ParameterExpression array GetKeyFieldLambda passes.
        /// </summary>
        static readonly MethodInfo getExpressionLambdaMethod = typeof(Expression).GetMethods().Where(m => m.Name == "Lambda").Select(m => new { Method = m, Params = m.GetParameters(), Args = m.GetGenericArguments() }).Where(x => x.Params.Length == 2 && x.Args.Length == 1).Select(x => x.Method).First();

        /// <summary>
        /// Builds x =&gt; x.Key for the entity type; the cast succeeds only when T is that entity
        /// type and R is the key property's exact type.
        /// </summary>
        internal Expression<Func<T, R>> GetKeyFieldLambda<T, R>()
        {
            ParameterExpression pe = Expression.Parameter(tableType, "x");
            MemberExpression me = Expression.Property(pe, PropertyKey);
            var funcType = typeof(Func<,>).MakeGenericType(tableType, PropertyKey.PropertyType);
            return (Expression<Func<T, R>>)getExpressionLambdaMethod.MakeGenericMethod(funcType).Invoke(null, new object[] { me, new ParameterExpression[] { pe } });
        }

    }
}
