/*
 * Checks each Convert attribute on the Converted entity. Each test saves one row in a freshly
 * seeded database and reads it back through a new context, so the value comes from the column
 * rather than from a tracked object. Besides the read-back value, the tests query the column's SQL
 * type and its text form through Dapper to see how the converter stored it.
 */
using System;
using System.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EntityFramework.Extensions.Tests
{
	public class ConversionTests
	{
		/// <summary>
		/// Saves c and reads it back in a new context, with the column's SQL type and its raw text
		/// </summary>
		static Converted roundTrip(Converted c, string column, out string type, out string raw)
		{
			using(var db = TestDb.Seeded())
			{
				db.Converted.Add(c);
				db.SaveChanges();
			}
			using(var db = new TestDb())
			{
				var connection = db.Database.GetDbConnection();
				// The quoted table name keeps its case in PostgreSQL, so information_schema is
				// matched on Converted exactly as written.
				type = connection.ExecuteScalar<string>("select data_type from information_schema.columns where table_name = @table and column_name = @column", new { table = "Converted", column });
				raw = connection.ExecuteScalar<string>("select \"" + column + "\"::text from \"Converted\"");
				return db.Converted.Single();
			}
		}

		[Fact]
		public void ConvertJsonStoresJsonText()
		{
			var r = roundTrip(new Converted { Json = new Shape { Name = "s" } }, "Json", out var type, out var raw);
			Assert.Equal("text", type);
			Assert.Equal("{\"Name\":\"s\"}", raw);
			Assert.Equal("s", r.Json.Name);
		}

		[Fact]
		public void ConvertJsonWithTypesReadsBackTheDerivedType()
		{
			var r = roundTrip(new Converted { Json = new Circle { Name = "j" }, Typed = new Circle { Name = "t", Radius = 2.5 } }, "Typed", out _, out _);
			// Without WithTypes no type name is stored, so the Circle saved in Json comes back as
			// a plain Shape.
			Assert.Equal(typeof(Shape), r.Json.GetType());
			Assert.Equal(2.5, Assert.IsType<Circle>(r.Typed).Radius);
		}

		[Fact]
		public void ConvertKindGivesTheKind()
		{
			var at = new DateTime(2024, 1, 31, 10, 20, 30);
			var r = roundTrip(new Converted { At = at, AtLocal = at }, "At", out _, out _);
			// The value is saved with Unspecified kind and comes back with the same clock time
			// marked Utc. AtLocal is read back as Local, and a null stays null.
			Assert.Equal(DateTime.SpecifyKind(at, DateTimeKind.Utc), r.At);
			Assert.Equal(DateTimeKind.Utc, r.At.Kind);
			Assert.Equal(DateTimeKind.Local, r.AtLocal.Value.Kind);
			Assert.Null(r.AtNull);
		}

		[Fact]
		public void ConvertFromDecimalStoresNumeric()
		{
			var r = roundTrip(new Converted { Number = 1.25, NumberNull = 2.5 }, "NumberNull", out var type, out _);
			Assert.Equal("numeric", type);
			Assert.Equal(1.25, r.Number);
			Assert.Equal(2.5, r.NumberNull);
		}

		[Fact]
		public void ConvertStringSeparatedJoinsAndSplits()
		{
			var r = roundTrip(new Converted { Tags = new[] { "a", "b", "" }, NoTags = new string[0] }, "Tags", out _, out var raw);
			// Joining uses only the first separator, so the trailing empty item leaves a trailing
			// ';'. NoTags is empty with EmptyIsNull set, so it is stored as NULL and read back as
			// null.
			Assert.Equal("a;b;", raw);
			Assert.Equal(new[] { "a", "b", "" }, r.Tags);
			Assert.Null(r.NoTags);
			using(var db = new TestDb())
			{
				db.Database.GetDbConnection().Execute("update \"Converted\" set \"Tags\" = @tags", new { tags = "x;y,z" });
				// Reading splits on every separator, so text written with both ';' and ',' yields
				// three items.
				Assert.Equal(new[] { "x", "y", "z" }, db.Converted.Single().Tags);
			}
		}
	}
}
