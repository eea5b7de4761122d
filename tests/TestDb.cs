/*
 * Defines the entities and the EF Core context that the tests run against, on one PostgreSQL
 * database named by an environment variable or a local default. Seeded drops and recreates the
 * schema while the static created flag is unset. It then truncates every table and inserts a
 * seven-node tree, so each test starts from the same rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Xunit;

// the tests share one database
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EntityFramework.Extensions.Tests
{
	[Table("Nodes")]
	public class Node
	{
		/// <summary>
		/// Ids are not database-generated, so callers must assign them; Seeded relies on this to
		/// number nodes 1 to 7.
		/// </summary>
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int Id { get; set; }
		public string Name { get; set; }
		public bool Flag { get; set; }
		public decimal Amount { get; set; }
		public DateTime Changed { get; set; }
		public int? ParentId { get; set; }
		[ForeignKey("ParentId")]
		public Node Parent { get; set; }
		[InverseProperty("Parent")]
		public List<Node> Children { get; set; }
	}

	[Table("LongItems")]
	public class LongItem
	{
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public long Id { get; set; }
	}

	[Table("GuidItems")]
	public class GuidItem
	{
		[Key]
		public Guid Id { get; set; }
	}

	[Table("TextItems")]
	public class TextItem
	{
		[Key]
		public string Id { get; set; }
	}

	public class TestDb: DbContext
	{
		public static readonly string Connection = Environment.GetEnvironmentVariable("EFEXT_CONNECTION")
			?? "Host=localhost;Database=efext;Username=postgres;Password=postgres";
		static bool created;

		readonly Action<DbContextOptionsBuilder> configure;
		public DbSet<Node> Nodes { get; set; }
		public DbSet<LongItem> LongItems { get; set; }
		public DbSet<GuidItem> GuidItems { get; set; }
		public DbSet<TextItem> TextItems { get; set; }
		public DbSet<Converted> Converted { get; set; }

		public TestDb(Action<DbContextOptionsBuilder> configure = null)
		{
			// A caller-supplied action replaces the Npgsql default entirely, so it must configure
			// a provider itself.
			this.configure = configure ?? (o => o.UseNpgsql(Connection));
		}

		protected override void OnConfiguring(DbContextOptionsBuilder o) => configure(o);

		protected override void OnModelCreating(ModelBuilder b) => b.ApplyAttributeConversions();

		/// <summary>
		/// A new context over emptied tables and this tree:
		/// 1 root (2 a (4 a1, 5 a2), 3 b (6 b1, 7 b2))
		/// </summary>
		public static TestDb Seeded()
		{
			using(var db = new TestDb())
			{
				if(!created)
				{
					db.Database.EnsureDeleted();
					created = db.Database.EnsureCreated();
				}
				// Clears rows left by earlier tests.
				db.Database.ExecuteSqlRaw("truncate \"Nodes\", \"LongItems\", \"GuidItems\", \"TextItems\", \"Converted\"");
				var names = new[] { "root", "a", "b", "a1", "a2", "b1", "b2" };
				for(int i = 1; i <= names.Length; i++)
					db.Nodes.Add(new Node { Id = i, Name = names[i - 1], ParentId = i == 1 ? (int?)null : i / 2 });
				db.SaveChanges();
			}
			// The seeding context is disposed by this point, so the returned context starts with
			// an empty change tracker.
			return new TestDb();
		}
	}
}
