/*
 * Checks the T-SQL text that MSSQLAdapter builds for tree, count, path, delete and update queries,
 * and its naming of a table with a schema. The queries are built from a TestDb on the SQL Server
 * provider and compared as strings. The expected texts therefore fix spacing and line breaks
 * exactly.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EntityFramework.Extensions.Tests
{
	[Table("Items", Schema = "sales")]
	public class SalesItem
	{
		[Key]
		public int Id { get; set; }
	}

	// SQL Server can't run here: the T-SQL is checked as text, built on a context that needs no server
	public class MSSQLAdapterTests
	{
		const string FIELDS = "[Id], [Amount], [Changed], [Flag], [Name], [ParentId]";
		const string N_FIELDS = "[n].[Id], [n].[Amount], [n].[Changed], [n].[Flag], [n].[Name], [n].[ParentId]";

		[Fact]
		public void TSqlOfTheTreePathCountDeleteAndUpdateQueries()
		{
			IDbContextAdapter a = new MSSQLAdapter();
			// The filter Name <> 'b' is applied both to the start rows and to each joined level,
			// which is how a failing node cuts off its subtree.
			var notB = new ParsedFilter("Name", "<>", "b");
			using(var db = new TestDb(o => o.UseSqlServer("Server=unused")))
			{
				var tree = a.GetHierarchyQuery(db.Nodes, notB, new[] { 1 }, true);
				Assert.Equal(@"WITH cte1 AS (
SELECT [n].[Id], [n].[ParentId], [n].[Name] FROM [Nodes] AS [n] WHERE [n].[Id] IN (1) AND [n].[Name] <> 'b'
UNION ALL
SELECT [n].[Id], [n].[ParentId], [n].[Name] FROM [Nodes] AS [n] INNER JOIN cte1 ON [n].[ParentId] = cte1.[Id] AND [n].[Name] <> 'b'
)
SELECT [Id], [ParentId], [Name] FROM cte1
", tree.Query);
				Assert.False(tree.HasWhere);
				Assert.Equal("[Id]", tree.WrappedKeyFieldName);

				// Each row carries the key it started from in ___InitialID, and COUNT(*) - 1
				// leaves the start row out of its own count.
				Assert.Equal(@"WITH cte1 AS (
SELECT [n].[Id], [n].[ParentId], [n].[Id] AS [___InitialID] FROM [Nodes] AS [n] WHERE [n].[Id] IN (1,2) AND [n].[Name] <> 'b'
UNION ALL
SELECT [n].[Id], [n].[ParentId], cte1.[___InitialID] FROM [Nodes] AS [n] INNER JOIN cte1 ON [n].[ParentId] = cte1.[Id] AND [n].[Name] <> 'b'
)
SELECT [___InitialID], COUNT(*) - 1 AS [___Value] FROM cte1 GROUP BY [___InitialID]", a.GetHierarchyCountQuery(db.Nodes, notB, new[] { 1, 2 }));

				// The path walks upward by joining on ParentId = cte1.Id. ___Value counts the
				// steps from node 5, and the rows come out ordered by that distance.
				Assert.Equal(@"WITH cte1 AS (
SELECT " + N_FIELDS + @", 0 AS [___Value] FROM [Nodes] AS [n] WHERE [n].[Id] = 5
UNION ALL
SELECT " + N_FIELDS + @", cte1.[___Value] + 1 FROM [Nodes] AS [n] INNER JOIN cte1 ON [n].[Id] = cte1.[ParentId]
)
SELECT " + FIELDS + " FROM cte1 ORDER BY [___Value]", a.GetPathQuery(db.Nodes, 5));

				Assert.Equal("DELETE FROM [Nodes] WHERE [Id] IN (4,5)", a.GetDeleteQuery<Node, int>(new[] { 4, 5 }));

				// The quote in O'Neil is doubled, and true is written as 1 for SQL Server.
				Assert.Equal(@"UPDATE [n] SET [Name] = 'O''Neil', [Flag] = 1
FROM [Nodes] AS [n]
WHERE [n].[ParentId] = 2", a.GetUpdateQuery(db.Nodes.Where(n => n.ParentId == 2), new Dictionary<string, string> { { "Name", a.WrapValue("O'Neil") }, { "Flag", a.WrapValue(true) } }));

				Assert.Equal("[sales].[Items]", a.FormatTable(CachedTableInfo.Get(typeof(SalesItem))));
			}
		}
	}
}
