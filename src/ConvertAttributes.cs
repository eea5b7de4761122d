using System;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;

namespace EntityFramework.Extensions
{
	/// <summary>
	/// Base of the attributes that ApplyAttributeConversions looks for in the model's properties
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public abstract class ConvertBaseAttribute: Attribute
	{ }

	/// <summary>
	/// Property stored as a JSON string; WithTypes writes the .net type too, so a derived object comes back as itself
	/// </summary>
	public class ConvertJsonAttribute: ConvertBaseAttribute
	{
		public bool WithTypes { get; set; }
	}

	/// <summary>
	/// DateTime or DateTime? read back with this Kind (Utc when not given)
	/// </summary>
	public class ConvertKindAttribute: ConvertBaseAttribute
	{
		public DateTimeKind Kind { get; set; } = DateTimeKind.Utc;
	}

	/// <summary>
	/// double or double? stored as a decimal (numeric) column
	/// </summary>
	public class ConvertFromDecimalAttribute: ConvertBaseAttribute
	{ }

	/// <summary>
	/// string[] stored as one text: joined with the first separator, split on any of them
	/// </summary>
	public class ConvertStringSeparatedAttribute: ConvertBaseAttribute
	{
		public string[] Separators { get; set; } = { "," };
		/// <summary>
		/// An empty array is stored as NULL instead of an empty text
		/// </summary>
		public bool EmptyIsNull { get; set; }
	}

	/// <summary>
	/// DateTimeKind fixes for UTC DataTime?
	/// </summary>
	class ValueConverterDTKindNullable: ValueConverter<DateTime?, DateTime?>
	{
		public ValueConverterDTKindNullable(DateTimeKind kind = DateTimeKind.Utc): base(
			v => v.HasValue && v.Value.Kind != kind ? DateTime.SpecifyKind(v.Value, kind) : v,
			v => v.HasValue && v.Value.Kind != kind ? DateTime.SpecifyKind(v.Value, kind) : v)
		{ }
	}

	class ValueConverterStringSeparated: ValueConverter<string[], string>
	{
		public ValueConverterStringSeparated(string[] separators, bool emptyIsNull): base(
			v => v.Length == 0 && emptyIsNull ? null : string.Join(separators[0], v),
			v => v.Length == 0 ? new string[0] : v.Split(separators, StringSplitOptions.None))
		{ }
	}

	#region ValueConverterJson
	partial class ValueConverterJson<T>
	{
		public ValueConverterJson(): base(
			v => JsonConvert.SerializeObject(v, settingsDefault),
			v => JsonConvert.DeserializeObject<T>(v, settingsDefault))
		{ }
	}
	partial class ValueConverterJsonWithTypes<T>
	{
		public ValueConverterJsonWithTypes(): base(
			v => JsonConvert.SerializeObject(v, settings),
			v => JsonConvert.DeserializeObject<T>(v, settings))
		{ }
	}
	#endregion ValueConverterJson
}
