/*
 * Demonstrates the library's extensions against a PostgreSQL database. The first context recreates
 * the Categories table and seeds a six-node tree. A second, fresh context then prints generated
 * SQL, a subtree, a breadcrumb path and a count. It then runs a bulk update and a bulk delete,
 * printing the table after each. Keeping the contexts apart means the second one reads what the
 * database holds, not objects the first one still tracks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using EntityFramework.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace EntityFramework.Extensions.Example
{
	[Table("Categories")]
	public class Category
	{
		/// <summary>
		/// Ids are set by the seed loop rather than by the database, so the parents array can name
		/// them before the rows exist.
		/// </summary>
		[Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
		public int Id { get; set; }
		public string Name { get; set; }
		public bool Hidden { get; set; }
		public int? ParentId { get; set; }
		[ForeignKey("ParentId")]
		public Category Parent { get; set; }
		[InverseProperty("Parent")]
		public List<Category> Children { get; set; }
	}

	public class Shop: DbContext
	{
		public DbSet<Category> Categories { get; set; }

		protected override void OnConfiguring(DbContextOptionsBuilder o) => o.UseNpgsql(Environment.GetEnvironmentVariable("EFEXT_CONNECTION")
			?? "Host=localhost;Database=efext;Username=postgres;Password=postgres");
	}

	static class Program
	{
		static void Main()
		{
			using(var db = new Shop())
			{
				// Dropping the table first lets the example run again. CreateTables builds the
				// model's tables but not the database, so the database named in the connection
				// must already exist.
				db.Database.ExecuteSqlRaw("drop table if exists \"Categories\"");
				db.GetService<IRelationalDatabaseCreator>().CreateTables();
				var names = new[] { "Books", "Fiction", "Science", "Crime", "Fantasy", "Physics" };
				// parents[i] is the ParentId of names[i]: Fiction (2) and Science (3) sit under
				// Books (1), Crime (4) and Fantasy (5) under Fiction, and Physics (6) under
				// Science.
				var parents = new int?[] { null, 1, 1, 2, 2, 3 };
				for(int i = 0; i < names.Length; i++)
					db.Categories.Add(new Category { Id = i + 1, Name = names[i], ParentId = parents[i] });
				db.SaveChanges();
			}
			using(var db = new Shop())
			{
				Console.WriteLine("GetSQL() of the children of Books:\n" + db.Categories.Where(c => c.ParentId == 1).GetSQL());
				Console.WriteLine("\nHierarchy(1):");
				foreach(var c in db.Categories.Hierarchy(1))
					Console.WriteLine("  " + c.Name + ": " + string.Join(", ", (c.Children ?? new List<Category>()).Select(p => p.Name)));
				// Crime (4) is under Fiction (2), which is under Books (1), so this prints Books >
				// Fiction > Crime, root first.
				Console.WriteLine("\nGetPath(4): " + string.Join(" > ", db.Categories.GetPath(4).Select(c => c.Name)));
				Console.WriteLine("HierarchyCount(1): " + db.Categories.HierarchyCount(1));

				// Only Crime and Fantasy have ParentId 2, so two rows get Hidden set. The object
				// in the lambda names the columns to set, and the call returns the number of rows
				// changed.
				Console.WriteLine("\nUpdateWithValues, Hidden for the children of Fiction: " + db.Categories.Where(c => c.ParentId == 2).UpdateWithValues(() => new Category { Hidden = true }) + " rows");
				print(db);
				Console.WriteLine("\nDeleteByQuery of the hidden: " + db.Categories.Where(c => c.Hidden).DeleteByQuery() + " rows");
				print(db);
			}
		}

		static void print(Shop db)
		{
			// AsNoTracking builds new objects from the rows read, so the output matches the
			// database even when the context already tracks some of these categories with older
			// values.
			foreach(var c in db.Categories.AsNoTracking().OrderBy(c => c.Id))
				Console.WriteLine("  " + c.Id + " " + c.Name + (c.Hidden ? " (hidden)" : ""));
		}
	}
}
