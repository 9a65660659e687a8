using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json.Serialization;
using TorraRix.Common;

namespace TorraRix.Data
{
	/// <summary>
	/// Contract for DTO Collections
	/// </summary>
	/// <typeparam name="TDTO">The type of the dto.</typeparam>
	/// <seealso cref="TorraRix.Common.IJsonSerializable" />
	public interface IDTOCollection<out TDTO> : TorraRix.Common.IJsonSerializable where TDTO : IDTO
	{
		/// <summary>
		/// Data collection
		/// </summary>
		TDTO[] Data { get; }

		/// <summary>
		/// Total ammount of entities WITHOUT filter applied
		/// </summary>
		int Total { get; }

		/// <summary>
		/// Definition - How filter was built
		/// </summary>
		DTOFilterOption Options { get; }
		/// <inheritdoc/>
		[TorraRix.Common.Proxy.NotInterceptable]
		string IJsonSerializable.JsonSerialize() => System.Text.Json.JsonSerializer.Serialize(new { Total, Options, Data = this.Data.ToList() });
	}

	/// <summary>
	/// Default implementation of <see cref="IDTOCollection{TDTO}"/>
	/// </summary>
	/// <typeparam name="TDTO">The type of the dto.</typeparam>
	/// <seealso cref="IDTOCollection{TDTO}" />
	public class DTOCollection<TDTO> : IDTOCollection<TDTO> where TDTO : IDTO
	{
		/// <summary>
		/// Exister l'objet DTOCollection avec l'option par défault.
		/// </summary>
		public DTOCollection([NotNull] IEnumerable<TDTO> source, DTOFilterOption options = null)
		{
			// Total counts the whole source before sorting and paging, so it reports the unpaged
			// size.
			if (source == null)
			{ throw new ArgumentException(nameof(source)); }

			// For a query this runs a separate count against the database before the page is
			// fetched.
			Total = source.Count();
			Data = ApplyOption(source, options).ToArray();
			Options = options ?? new DTOFilterOption();
		}

		/// <summary>
		/// Used when the caller already paged the data; no sorting or paging is applied here.
		/// </summary>
		private DTOCollection(TDTO[] data, int total, DTOFilterOption options)
		{
			Data = data;
			Total = total;
			Options = options ?? new DTOFilterOption();
		}

		/// <summary>
		/// Creates DTO Collection from pre paginated data
		/// </summary>
		/// <param name="data">Pre paginated Data</param>
		/// <param name="total">Total amount of the dataset</param>
		/// <param name="options">Filter options</param>
		public static DTOCollection<TDTO> FromPrePaginated(TDTO[] data, int total, DTOFilterOption options)
		{
			return new DTOCollection<TDTO>(data, total, options);
		}

		/// <summary>
		/// Data collection
		/// </summary>
		public TDTO[] Data { get; }
		/// <summary>
		/// Total ammount of entities WITHOUT filter applied
		/// </summary>
		public int Total { get; }
		/// <summary>
		/// Definition - How filter was built
		/// </summary>
		public DTOFilterOption Options { get; }
		public override string ToString() => $"Total: {Total}, Count: {Data.Length}";
		/// <summary>
		/// Sorting happens before paging so each page is taken from the fully ordered sequence.
		/// </summary>
		private static IEnumerable<TDTO> ApplyOption(IEnumerable<TDTO> source, DTOFilterOption option)
		{
			var first = true;
			if (option != null)
			{
				foreach (var sort in option.Sort)
				{
					var keySelector = GetExpression(sort.Field);
					// Queries keep the expression so the sort can be translated to the database;
					// plain sequences compile it to a delegate.
					if (source is IQueryable<TDTO> queryable)
					{
						if (sort.Descending)
						{
							// The first sort key uses OrderBy, later ones ThenBy on the result of
							// the previous key.
							source = first ? queryable.OrderByDescending(keySelector) : ((IOrderedQueryable<TDTO>)queryable).ThenByDescending(keySelector);
						}
						else
						{
							source = first ? queryable.OrderBy(keySelector) : ((IOrderedQueryable<TDTO>)queryable).ThenBy(keySelector);
						}
					}
					else
					{
						var compiled = keySelector.Compile();
						if (sort.Descending)
						{
							source = first ? source.OrderByDescending(compiled) : ((IOrderedEnumerable<TDTO>)source).ThenByDescending(compiled);
						}
						else
						{
							source = first ? source.OrderBy(compiled) : ((IOrderedEnumerable<TDTO>)source).ThenBy(compiled);
						}
					}
					first = false;
				}
				// PageSize 0 means no paging; the whole sorted source is returned.
				if (option.PageSize > 0)
				{
					if (option.Page > 0)
					{
						// Pages are one-based: Page 3 with PageSize 20 skips 40 and takes 20; Page
						// 0 behaves like page 1.
						source = source.Skip((option.Page - 1) * option.PageSize);
					}
					source = source.Take(option.PageSize);
				}
			}

			return source;
		}
		/// <summary>
		/// Builds the property access expression for the specified field path.
		/// </summary>
		/// <param name="fields">The fields.</param>
		/// <returns></returns>
		private static Expression<Func<TDTO, object>> GetExpression([NotNull] string fields)
		{
			// A dotted path such as "Customer.Name" walks nested properties, matched
			// case-insensitively.
			var flds = fields.Split('.');
			var param = Expression.Parameter(typeof(TDTO), "t");
			Expression prop = param;
			foreach (var field in flds)
			{
				var p = prop.Type.GetProperty(field, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				if (p == null && prop.Type.IsInterface)
				{
					// Interface properties inherited from base interfaces are not found by
					// GetProperty, so they are searched here by exact name.
					p = prop.Type.GetInterfaces().SelectMany(t => t.GetProperties()).FirstOrDefault(t => t.Name == field);
				}
				if (p == null)
				{
					// An unknown segment falls back to the element itself, so the sort key becomes
					// the whole object instead of throwing.
					prop = param;
					break;
				}
				prop = Expression.MakeMemberAccess(prop, p);
			}

			// Boxing to object lets one expression type serve any property type.
			return Expression.Lambda<Func<TDTO, object>>(Expression.Convert(prop, typeof(object)), param);
		}
	}

	/// <summary>
	/// Data Filter Option
	/// </summary>
	public sealed class DTOFilterOption
	{
		/// <summary>
		/// Exister l'objet DTOFilterOption.
		/// </summary>
		public DTOFilterOption() : this(0, 0)
		{ }
		/// <summary>
		/// Exister l'objet DTOFilterOption.
		/// </summary>
		public DTOFilterOption(int page, int pageSize, params DTOSortOption[] sort)
		{
			// Negative page or page size is clamped to 0, meaning first page and no paging.
			if (page < 0)
			{
				page = 0;
			}

			if (pageSize < 0)
			{
				pageSize = 0;
			}

			Page = page;
			PageSize = pageSize;
			Sort = sort;
		}

		/// <summary>
		/// Size of the page (how mutch entities will be returned in collection as a single page)
		/// </summary>
		public int PageSize { get; set; }
		/// <summary>
		/// Page id
		/// </summary>
		public int Page { get; set; }
		/// <summary>
		/// Sort Fields and their directions collection
		/// </summary>
		public DTOSortOption[] Sort { get; set; }
		/// <inheritdoc/>
		public override string ToString() => $"PageSize: {PageSize}, Page: {Page}, Sort: ({string.Join(',', Sort.Select(t => t.ToString()))})";
	}

	/// <summary>
	/// Helper class to describe sorting rule
	/// </summary>
	public sealed class DTOSortOption
	{
		/// <summary>
		/// Exister l'objet DTOSortOption.
		/// </summary>
		public DTOSortOption([NotNull] string field, bool desc = false)
		{
			Field = field ?? throw new ArgumentNullException(nameof(field));
			Descending = desc;
		}

		/// <summary>
		/// Gets or sets the field.
		/// </summary>
		public string Field { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="DTOSortOption"/> is descending.
		/// </summary>
		/// <value>
		///   <c>true</c> if descending; otherwise, <c>false</c>.
		/// </value>
		public bool Descending { get; set; }
		/// <inheritdoc/>
		public override string ToString()
		{
			string direction = Descending ? "descending" : "ascending";
			return $"{Field}: {direction}";
		}
		/// <summary>
		/// Performs an implicit conversion from <see cref="System.ValueTuple&lt;System.String, System.Boolean&gt;"/> to <see cref="TorraRix.Data.DTOSortOption"/>.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns>
		/// The result of the conversion.
		/// </returns>
		public static implicit operator DTOSortOption(ValueTuple<string, bool> data) => new DTOSortOption(data.Item1, data.Item2);
		/// <summary>
		/// Performs an implicit conversion from <see cref="String"/> to <see cref="TorraRix.Data.DTOSortOption"/>.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns>
		/// The result of the conversion.
		/// </returns>
		public static implicit operator DTOSortOption([NotNull] string data) => new DTOSortOption(data, false);
	}
}
