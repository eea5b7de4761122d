/*
 * Tests the tree queries on the seeded Nodes: Hierarchy returning entities with Parent and
 * Children linked, HierarchyKeys and HierarchyIntersectKeys returning keys, HierarchyCount, and
 * GetPath. A filter prunes a failing node together with everything below it. Only a single
 * comparison of a property with a constant is accepted as a filter.
 */
using System;
using System.Linq;
using Xunit;

namespace EntityFramework.Extensions.Tests
{
	// the tree of TestDb.Seeded: 1 root (2 a (4 a1, 5 a2), 3 b (6 b1, 7 b2))
	public class HierarchyTests
	{
		static int[] ids(Node[] nodes) => nodes.Select(n => n.Id).OrderBy(i => i).ToArray();

		[Fact]
		public void HierarchyGivesTheSubtreeWithParentAndChildren()
		{
			using(var db = TestDb.Seeded())
			{
				var nodes = db.Nodes.Hierarchy(2);
				Assert.Equal(new[] { 2, 4, 5 }, ids(nodes));
				Assert.Equal(new[] { 4, 5 }, ids(nodes.Single(n => n.Id == 2).Children.ToArray()));
				Assert.Equal(2, nodes.Single(n => n.Id == 5).Parent.Id);
			}
			using(var db = new TestDb())
				Assert.Equal(new[] { 1, 2, 4, 5 }, ids(db.Nodes.Hierarchy(1, x => x.Name != "b")));
		}

		[Fact]
		public void HierarchyKeysLeaveOutWhatFailsTheFilterWithItsSubtree()
		{
			using(var db = TestDb.Seeded())
			{
				Assert.Equal(new[] { 3, 6, 7 }, db.Nodes.HierarchyKeys(3).OrderBy(i => i));
				// b1 and b2 pass the filter, but lie below b, which fails it
				Assert.Equal(new[] { 1, 2, 4, 5 }, db.Nodes.HierarchyKeys(1, x => x.Name != "b").OrderBy(i => i));
				// The start node itself fails the filter, so nothing at all is returned.
				Assert.Empty(db.Nodes.HierarchyKeys(3, x => x.Name != "b"));
			}
		}

		[Fact]
		public void HierarchyIntersectKeys()
		{
			using(var db = TestDb.Seeded())
			{
				// 99 is not in the tree, so only 4 and 6 come back.
				Assert.Equal(new[] { 4, 6 }, db.Nodes.HierarchyIntersectKeys(1, new[] { 4, 6, 99 }).OrderBy(i => i));
				// 6 lies under b, which the filter removes, so only 4 is kept. An empty key list
				// throws ArgumentException.
				Assert.Equal(new[] { 4 }, db.Nodes.HierarchyIntersectKeys(1, new[] { 4, 6 }, x => x.Name != "b"));
				Assert.Throws<ArgumentException>(() => db.Nodes.HierarchyIntersectKeys(1, new int[0]));
			}
		}

		[Fact]
		public void HierarchyKeysOfManyAndFlatten()
		{
			using(var db = TestDb.Seeded())
			{
				var trees = db.Nodes.HierarchyKeys(new[] { 2, 3, 6 });
				// Each item pairs a key with its parent key, and the start node 2 is listed with
				// its parent 1.
				Assert.Equal(new[] { new HierarchyItem<int>(2, 1), new HierarchyItem<int>(4, 2), new HierarchyItem<int>(5, 2) }, trees[2].OrderBy(i => i.ID));
				Assert.Equal(new[] { 3, 6, 7 }, trees[3].Select(i => i.ID).OrderBy(i => i));
				Assert.Equal(new[] { new HierarchyItem<int>(6, 3) }, trees[6]);
				// Flatten merges the trees into one set of keys: 6 is in the trees of both 3 and 6
				// but appears once.
				Assert.Equal(new[] { 2, 3, 4, 5, 6, 7 }, trees.Flatten().OrderBy(i => i));
				Assert.Equal(new[] { 2, 4, 5 }, db.Nodes.HierarchyKeys(new[] { 2, 3 }, x => x.Name != "b").Flatten().OrderBy(i => i));
			}
		}

		[Fact]
		public void HierarchyCountCountsTheRowsBelow()
		{
			using(var db = TestDb.Seeded())
			{
				Assert.Equal(6, db.Nodes.HierarchyCount(1));
				// The start node is not counted. Node 1 has six nodes below it, and three once b's
				// subtree is cut; a leaf or a missing key gives 0.
				Assert.Equal(3, db.Nodes.HierarchyCount(1, x => x.Name != "b"));
				Assert.Equal(0, db.Nodes.HierarchyCount(4));
				Assert.Equal(0, db.Nodes.HierarchyCount(99));
				var counts = db.Nodes.HierarchyCount(new[] { 1, 3, 7 });
				Assert.Equal(6, counts[1]);
				Assert.Equal(2, counts[3]);
				Assert.Equal(0, counts[7]);
			}
		}

		[Fact]
		public void GetPathGivesTheBreadcrumbRootFirst()
		{
			using(var db = TestDb.Seeded())
				Assert.Equal(new[] { "root", "b", "b2" }, db.Nodes.GetPath(7).Select(n => n.Name));
		}

		[Fact]
		public void FilterOtherThanOneComparisonWithAConstantIsNotSupported()
		{
			var name = "b";
			using(var db = TestDb.Seeded())
			{
				Assert.Throws<NotSupportedException>(() => db.Nodes.HierarchyKeys(1, x => x.Name.StartsWith("b")));
				// The compared value must be a constant in the expression, so even a captured
				// local variable is refused.
				Assert.Throws<NotSupportedException>(() => db.Nodes.HierarchyKeys(1, x => x.Name == name));
				Assert.Throws<NotSupportedException>(() => db.Nodes.HierarchyKeys(1, x => x.Name == "a" || x.Name == "b"));
			}
		}
	}
}
