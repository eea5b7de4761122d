/*
 * Covers the context-level helpers: GetSQL text for both the PostgreSQL and SQL Server providers,
 * and GetTableScript copying a table's definition. It also covers raw Query and Exec with
 * anonymous-object parameters, InTransaction commit and rollback, and a query log that receives
 * each executed command. Most tests run on the seeded PostgreSQL TestDb. The SQL Server context
 * only renders SQL, so its connection string names no reachable server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EntityFramework.Extensions.Tests
{
	/// <summary>
	/// Maps to a table that does not exist, so GetTableScript has nothing to describe and returns
	/// null.
	/// </summary>
	[Table("NoSuchTable")]
	public class Missing
	{
		[Key]
		public int Id { get; set; }
	}

	public class ContextTests
	{
		[Fact]
		public void GetSQLAndGetDBContext()
		{
			using(var db = new TestDb())
			{
				var q = db.Nodes.Where(n => n.Name == "a");
				Assert.Equal("SELECT n.\"Id\", n.\"Amount\", n.\"Changed\", n.\"Flag\", n.\"Name\", n.\"ParentId\"\nFROM \"Nodes\" AS n\nWHERE n.\"Name\" = 'a'", q.GetSQL());
				Assert.Same(db, q.GetDBContext<TestDb>());
			}
			// The same query renders with SQL Server's bracket quoting and an N'' literal, with no
			// server ever reached.
			using(var db = new TestDb(o => o.UseSqlServer("Server=unused")))
			{
				var q = db.Nodes.Where(n => n.Name == "a");
				Assert.Equal("SELECT [n].[Id], [n].[Amount], [n].[Changed], [n].[Flag], [n].[Name], [n].[ParentId]\nFROM [Nodes] AS [n]\nWHERE [n].[Name] = N'a'", q.GetSQL());
				Assert.Same(db, q.GetDBContext<TestDb>());
			}
		}

		[Fact]
		public void GetTableScriptCreatesACopyOfTheTable()
		{
			using(var db = TestDb.Seeded())
			{
				var script = db.GetTableScript<Node>("NodesCopy");
				// Fields follow the table's column order, which differs from the alphabetical
				// order of the SELECT list above.
				Assert.Equal(new[] { "Id", "Name", "Flag", "Amount", "Changed", "ParentId" }, script.Fields);
				Assert.Contains(" Id integer not null,", script.Script);
				db.Exec("drop table if exists NodesCopy");
				db.Exec(script.Script);
				Assert.Equal(new[] { "integer NO", "text YES", "boolean NO", "numeric NO", "timestamp without time zone NO", "integer YES" },
					db.Query<InformationSchemaColumn>("select * from information_schema.columns where table_name = @table order by ordinal_position", new { table = "nodescopy" })
					.Select(c => c.Data_Type + " " + c.Is_Nullable));
				Assert.Null(db.GetTableScript<Missing>("MissingCopy"));
				Assert.Equal("\"Nodes\"", db.GetTableName<Node>());
			}
		}

		[Fact]
		public void QueryAndExecTakeParametersAndEnlistInTheTransaction()
		{
			using(var db = TestDb.Seeded())
			{
				Assert.Equal(1, db.Exec("update \"Nodes\" set \"Name\" = @name where \"Id\" = @id", new { name = "c", id = 7 }));
				Assert.Equal("c", db.Query<Node>("select * from \"Nodes\" where \"Id\" = @id", new { id = 7 }).Single().Name);
				// The delete is visible inside the transaction, but it is rolled back when the
				// action throws, so row 7 is still there afterwards.
				Assert.Throws<InvalidOperationException>(() => db.InTransaction(d =>
				{
					d.Exec("delete from \"Nodes\" where \"Id\" = @id", new { id = 7 });
					Assert.Empty(d.Query<Node>("select * from \"Nodes\" where \"Id\" = @id", new { id = 7 }));
					throw new InvalidOperationException("roll back");
				}));
				Assert.Single(db.Query<Node>("select * from \"Nodes\" where \"Id\" = @id", new { id = 7 }));
			}
		}

		[Fact]
		public void InTransactionCommitsOrRollsBack()
		{
			using(var db = TestDb.Seeded())
			{
				db.InTransaction(d => d.DeleteByKey<Node, int>(7));
				var e = Assert.Throws<ArgumentException>(() => db.InTransaction(d =>
				{
					d.DeleteByKey<Node, int>(6);
					throw new ArgumentException("roll back");
				}));
				Assert.Equal("roll back", e.Message);
				Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, db.Nodes.Select(n => n.Id).OrderBy(i => i));
				// InTransaction returns the action's result. Six rows remain: row 7 was deleted,
				// and the delete of row 6 was rolled back.
				Assert.Equal(6, db.InTransaction(d => d.Nodes.Count()));
				// Calling InTransaction inside another InTransaction throws
				// InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => db.InTransaction(d => d.InTransaction(_ => { })));
			}
		}

		[Fact]
		public void AddQueryLogHandsEachQueryWithItsParameters()
		{
			// Seeding through a separate context keeps its statements out of the log, so only the
			// Single query below is recorded.
			TestDb.Seeded().Dispose();
			var log = new List<QueryLogItem>();
			using(var db = new TestDb(o => o.UseNpgsql(TestDb.Connection).AddQueryLog(log.Add)))
			{
				var name = "a";
				Assert.Equal(2, db.Nodes.Single(n => n.Name == name).Id);
			}
			var item = Assert.Single(log);
			Assert.StartsWith("SELECT n.\"Id\"", item.Query);
			// Single asks for LIMIT 2 so it can detect a second match. The captured local becomes
			// the parameter @__name_0, and the log item carries its value.
			Assert.EndsWith("WHERE n.\"Name\" = @__name_0\nLIMIT 2", item.Query);
			Assert.Equal("a", item.Parms["@__name_0"]);
		}
	}
}
