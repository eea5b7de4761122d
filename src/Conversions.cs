using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;

namespace EntityFramework.Extensions
{
	/// <summary>
	/// .net DbContext uses some converter for get/set values from database
	/// to properties in EntityFramework model
	/// That class create value converters for properties marked by ConvertJsonAttribute
	/// the conversion is made using the parameterless constructor, and settings needed to be setted
	/// internally in the class after instantiated.
	/// To use these converters pass the db to this delegate in the OnModelCreating(db)
	/// </summary>
	public static class Conversions_Extensions
	{
		/// <summary>
		/// Wraps s in q on both sides and leaves null as null. For example, "ab".Quote() gives 'ab'
		/// and "ab".Quote('"') gives "ab". Any q already inside s is copied as is.
		/// </summary>
		internal static string Quote(this string s, char q = '\'')
		{ //quote string
			if(s == null)
				return null;
			var qs = q.ToString();
			s = qs + s + qs;
			return s;
		}

		/// <summary>
		/// Apply Conversions from Attributes discovered in models
		/// </summary>
		/// <param name="b"></param>
		/// <returns></returns>
		public static ModelBuilder ApplyAttributeConversions(this ModelBuilder b)
		{
			// Only entity types already in the model are visited, so run this inside
			// OnModelCreating after the entities are configured.
			foreach(var e in b.Model.GetEntityTypes())
			{
				foreach(var p in e.ClrType.GetProperties())
				{ //search for ConvertJsonAttribute
					// GetCustomAttribute throws AmbiguousMatchException if a property has more
					// than one attribute derived from ConvertBaseAttribute.
					var convert = p.GetCustomAttribute<ConvertBaseAttribute>();
					if(convert != null)
					{
						ValueConverter converter = null;
						switch(convert)
						{
							case ConvertJsonAttribute c:
								// The first constructor of the closed generic type is invoked with
								// no arguments. Both JSON converter types must therefore expose a
								// parameterless constructor first, or Invoke throws
								// TargetParameterCountException.
								converter = (ValueConverter)(c.WithTypes ? //getting <T> as defined in ValueConverterJsonWithTypes<T>
																			typeof(ValueConverterJsonWithTypes<>) : //getting <T> as defined in ValueConverterJson<T>
																			typeof(ValueConverterJson<>))
															.MakeGenericType(p.PropertyType)
															.GetConstructors()[0].Invoke(null);//call .ctor
								break;
							case ConvertKindAttribute c: //DateTimeKind
								// Nullable<DateTime> is the generic property type expected here,
								// and it selects the nullable converter.
								converter = p.PropertyType.IsGenericType ? //is Nullable<T>
												(new ValueConverterDTKindNullable(c.Kind)) :
												new ValueConverterDTKind(c.Kind);
								break;
							case ConvertFromDecimalAttribute c: //reverted decimal in PostgreSQL commutativeAggregate_decimal_accum
								converter = p.PropertyType.IsGenericType ? //is Nullable<T>
												toDecimalNullable :
												toDecimal;
								break;
							case ConvertStringSeparatedAttribute c:
								converter = new ValueConverterStringSeparated(c.Separators, c.EmptyIsNull);
								break;
						}
						// An attribute the switch does not handle leaves converter null, and the
						// property keeps its default mapping.
						if(converter != null)
							b.Entity(e.ClrType)
							.Property(p.PropertyType, p.Name)
							.Metadata.SetValueConverter(converter);
					}
				}
			}
			return b;
		}

		#region fix revert decimals from PostgreSQL commutativeAggregate_decimal_accum
		static readonly ValueConverter toDecimal; //converter <double,decimal>
		static readonly ValueConverter toDecimalNullable; //converter <double?,decimal?>

		/// <summary>
		/// Both converters are built once. Single throws unless decimal declares exactly one
		/// matching explicit operator, and that would surface as TypeInitializationException on
		/// first use of this class.
		/// </summary>
		static Conversions_Extensions()
		{ //build custom converter from reverted entity framework
			{ //for not nullable double <-> decimal
				var paramV = Expression.Parameter(typeof(double), "v");
				var paramV1 = Expression.Parameter(typeof(decimal), "v");
				// The model side is double and the provider side is decimal. For example, 1.5 maps
				// to 1.5m and back. Converting NaN, infinity or a double beyond decimal range
				// throws OverflowException.
				toDecimal = new ValueConverter<double, decimal>(
					 Expression.Lambda<Func<double, decimal>>(
						 Expression.Convert(  //(decimal)v
							 paramV,
							 typeof(decimal),
							 typeof(decimal).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
								.Single(m => (
										m.Name == "op_Explicit" && //Conversions in C# works with this method
										m.ReturnType == typeof(decimal) &&
										m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(double) }))
									))
						 , paramV),
					 Expression.Lambda<Func<decimal, double>>(
						 Expression.Convert(  //(double)v
							 paramV1,
							 typeof(double),
							 typeof(decimal).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
								.Single(m => (
										m.Name == "op_Explicit" && //Conversions in C# works with this method
										m.ReturnType == typeof(double) &&
										m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(decimal) }))
									))
						 , paramV1));
			}

			{ //for nullable double <-> decimal
				var paramV = Expression.Parameter(typeof(double?), "v");
				var paramV1 = Expression.Parameter(typeof(decimal?), "v");
				// HasValue is tested first, so Value is never read on null. Null maps to new
				// decimal?() or new double?(), which is null. For example, 2.25 maps to 2.25m.
				toDecimalNullable = new ValueConverter<double?, decimal?>(
					 Expression.Lambda<Func<double?, decimal?>>(
						 Expression.Condition(Expression.Property(paramV, typeof(double?).GetMethod("get_HasValue")),
							 Expression.Convert( //(decimal)(v.Value)
								Expression.Convert(  //(decimal)v.Value
									Expression.Property(paramV, typeof(double?).GetMethod("get_Value")),
									typeof(decimal),
									typeof(decimal).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
										.Single(m => (
												m.Name == "op_Explicit" && //Conversions in C# works with this method
												m.ReturnType == typeof(decimal) &&
												m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(double) }))
											))
								, typeof(decimal?)) //(decimal?)((decimal)v.Value)
						 , Expression.New(typeof(decimal?))) //(decimal?)null
						, paramV)
					, Expression.Lambda<Func<decimal?, double?>>(
						 Expression.Condition(Expression.Property(paramV1, typeof(decimal?).GetMethod("get_HasValue")),
							 Expression.Convert( //(double)(v.Value)
								Expression.Convert(  //(double)v.Value
									Expression.Property(paramV1, typeof(decimal?).GetMethod("get_Value")),
									typeof(double),
									typeof(decimal).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
										.Single(m => (
												m.Name == "op_Explicit" && //Conversions in C# works with this method
												m.ReturnType == typeof(double) &&
												m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(decimal) }))
											))
								, typeof(double?)) //(double?)((double)v.Value)
						 , Expression.New(typeof(double?))) //(double?)null
						, paramV1));
			}
		}
		#endregion //converters
	}

	/// <summary>
	/// DateTimeKind fixes for UTC DataTime
	/// </summary>
	class ValueConverterDTKind: ValueConverter<DateTime, DateTime>
	{
		/// <summary>
		/// Both directions only relabel Kind and never shift the ticks. For example, 10:00 Local
		/// becomes 10:00 Utc.
		/// </summary>
		public ValueConverterDTKind(DateTimeKind kind = DateTimeKind.Utc): base(
			v => v.Kind != kind ? DateTime.SpecifyKind(v, kind) : v,
			v => v.Kind != kind ? DateTime.SpecifyKind(v, kind) : v)
		{ }
	}

	#region ValueConverterJson
	partial class ValueConverterJson<T>: ValueConverter<T, string>
	{ //.ctor not valid with parameters in base

		/// <summary>
		/// A static field on a generic class is separate for each closed T. Every converter for the
		/// same T shares these settings.
		/// </summary>
		private static readonly JsonSerializerSettings settingsDefault =
			new JsonSerializerSettings();
	}
	partial class ValueConverterJsonWithTypes<T>: ValueConverter<T, string>
	{
		/// <summary>
		/// TypeNameHandling.Objects writes a $type entry for each object so derived types
		/// round-trip. The Simple format leaves the assembly version out of that entry.
		/// </summary>
		private static readonly JsonSerializerSettings settings =
			new JsonSerializerSettings()
			{ TypeNameHandling = TypeNameHandling.Objects,
				TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple };
	}
	#endregion ValueConverterJson
}
