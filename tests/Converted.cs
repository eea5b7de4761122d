/*
 * Test types for the conversion attributes. Converted carries one property per attribute setting,
 * and Shape with its derived Circle lets the JSON tests tell whether a stored object comes back as
 * its own type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EntityFramework.Extensions.Tests
{
	public class Shape
	{
		public string Name { get; set; }
	}

	public class Circle: Shape
	{
		public double Radius { get; set; }
	}

	[Table("Converted")]
	public class Converted
	{
		[Key]
		public int Id { get; set; }
		[ConvertJson]
		public Shape Json { get; set; }
		[ConvertJson(WithTypes = true)]
		public Shape Typed { get; set; }
		[ConvertKind]
		public DateTime At { get; set; }
		[ConvertKind(Kind = DateTimeKind.Local)]
		public DateTime? AtLocal { get; set; }
		[ConvertKind]
		public DateTime? AtNull { get; set; }
		[ConvertFromDecimal]
		public double Number { get; set; }
		[ConvertFromDecimal]
		public double? NumberNull { get; set; }
		/// <summary>
		/// ';' is the separator used when joining; ',' counts only when splitting.
		/// </summary>
		[ConvertStringSeparated(Separators = new[] { ";", "," })]
		public string[] Tags { get; set; }
		[ConvertStringSeparated(EmptyIsNull = true)]
		public string[] NoTags { get; set; }
	}
}
