/*
 * Checks the bulk delete and update extensions against the seeded Nodes tree: ids 1 to 7, with 4
 * and 5 under 2, and 6 and 7 under 3. Each test reads the table back to confirm that only the
 * targeted rows changed. Return values are asserted as row counts, including zero for a query or
 * key list that matches nothing.
 */
using System;
using System.Linq;
using Xunit;

namespace EntityFramework.Extensions.Tests
{
	public class BulkTests
	{
		/// <summary>
		/// Sorting the keys keeps the assertions independent of the order in which the database
		/// returns rows.
		/// </summary>
		static int[] ids(TestDb db) => db.Nodes.Select(n => n.Id).OrderBy(i => i).ToArray();

		[Fact]
		public void DeleteByQueryDeletesTheRowsOfItsWhere()
		{
			using(var db = TestDb.Seeded())
			{
				Assert.Equal(2, db.Nodes.Where(n => n.ParentId == 2).DeleteByQuery());
				Assert.Equal(new[] { 1, 2, 3, 6, 7 }, ids(db));
				Assert.Equal(0, db.Nodes.Where(n => n.Id == 99).DeleteByQuery());
			}
		}

		[Fact]
		public void DeleteByKey()
		{
			using(var db = TestDb.Seeded())
			{
				// Key 99 does not exist, so three keys delete two rows. An empty key list deletes
				// nothing.
				Assert.Equal(2, db.DeleteByKey<Node, int>(4, 7, 99));
				Assert.Equal(0, db.DeleteByKey<Node, int>());
				Assert.Equal(new[] { 1, 2, 3, 5, 6 }, ids(db));
			}
		}

		[Fact]
		public void DeletesInOneGoCountAllTheRows()
		{
			using(var db = TestDb.Seeded())
			{
				db.LongItems.Add(new LongItem { Id = 5000000000 });
				db.SaveChanges();
				// The chained counts add up: two children of 3, one LongItem from deleting the
				// whole table, and none for id 99, giving 3.
				Assert.Equal(3, db.DeleteByQuery(db.Nodes.Where(n => n.ParentId == 3)).Then(db.LongItems).Then(db.Nodes.Where(n => n.Id == 99)).Execute());
				Assert.Equal(new[] { 1, 2, 3, 4, 5 }, ids(db));
				Assert.Equal(0, db.LongItems.Count());
			}
		}

		[Fact]
		public void LongAndGuidKeysDeleteOtherKeysThrow()
		{
			using(var db = TestDb.Seeded())
			{
				var guid = Guid.NewGuid();
				db.LongItems.AddRange(new LongItem { Id = 5000000000 }, new LongItem { Id = 5000000001 });
				db.GuidItems.AddRange(new GuidItem { Id = guid }, new GuidItem { Id = Guid.NewGuid() });
				db.TextItems.Add(new TextItem { Id = "a" });
				db.SaveChanges();
				Assert.Equal(1, db.LongItems.Where(i => i.Id == 5000000000).DeleteByQuery());
				Assert.Equal(1, db.GuidItems.Where(i => i.Id == guid).DeleteByQuery());
				Assert.Equal(new[] { 5000000001 }, db.LongItems.Select(i => i.Id));
				Assert.Equal(1, db.GuidItems.Count());
				// long and Guid keys work above, but a table with a string key makes DeleteByQuery
				// throw InvalidCastException.
				Assert.Throws<InvalidCastException>(() => db.TextItems.DeleteByQuery());
			}
		}

		[Fact]
		public void UpdateWithValuesSetsTheQueriedRowsOnly()
		{
			var when = new DateTime(2024, 1, 31, 10, 20, 30);
			using(var db = TestDb.Seeded())
			{
				// The quotes in the name test how values are written into the SQL. The checks
				// below run in a new context, so they see the stored rows and not tracked objects.
				Assert.Equal(2, db.Nodes.Where(n => n.ParentId == 2).UpdateWithValues(() => new Node { Name = "O'Neil'", Flag = true, Amount = 1.5m, Changed = when }));
				Assert.Equal(1, db.Nodes.Where(n => n.Id == 1).UpdateWithValues(() => new Node { Name = "" }));
			}
			using(var db = new TestDb())
			{
				var nodes = db.Nodes.OrderBy(n => n.Id).ToArray();
				Assert.All(nodes.Where(n => n.ParentId == 2), n =>
				{
					Assert.Equal("O'Neil'", n.Name);
					Assert.True(n.Flag);
					Assert.Equal(1.5m, n.Amount);
					Assert.Equal(when, n.Changed);
				});
				Assert.Equal(new[] { "", "a", "b", "b1", "b2" }, nodes.Where(n => n.ParentId != 2).Select(n => n.Name));
				// Rows outside the query keep Flag false and Amount 0, which shows the update
				// touched no other row.
				Assert.DoesNotContain(nodes, n => n.ParentId != 2 && (n.Flag || n.Amount != 0));
			}
		}
	}
}
