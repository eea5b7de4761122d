/*
 * Holds a key and its parent key as one row of a self-referencing tree, and carries generated
 * hierarchy SQL with what is needed to append a further condition.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace EntityFramework.Extensions
{
	public class HierarchyItem<KEY>
		where KEY: struct
	{
		public readonly KEY ID;
		public readonly KEY? ParentID;

		internal HierarchyItem(KEY id, KEY? parentId)
		{
			ID = id;
			ParentID = parentId;
		}

        public override bool Equals(object obj)
        {
            var b = obj as HierarchyItem<KEY>;
            // Items compare by value: ID and ParentID must both match, and two null parents count
            // as equal.
            return b != null && b.ID.Equals(ID) && b.ParentID.Equals(ParentID);
        }

        public override int GetHashCode()
        {
            return (ID.GetHashCode() ^ ParentID.GetHashCode());
        }

    }

	internal class GetHierarchyQueryResult
	{
		internal readonly string Query;
		internal readonly string WrappedKeyFieldName;
		internal readonly bool HasWhere;
		internal GetHierarchyQueryResult(string query, bool hasWhere, string wrappedKeyFieldName)
		{
			Query = query;
			HasWhere = hasWhere;
			WrappedKeyFieldName = wrappedKeyFieldName;
		}
	}
}
