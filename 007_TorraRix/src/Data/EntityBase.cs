using Microsoft.AspNetCore.Http;
using TorraRix.Common;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Data
{
	/// <summary>
	/// Specialized contract for Entities with a specified Id type
	/// </summary>
	/// <typeparam name="TKey">The type of the t key.</typeparam>
	public interface IEntity<TKey> : IEntity where TKey : struct
	{
		/// <summary>
		/// Gets the id.
		/// </summary>
		[Key]
		new TKey Id { get; }
		/// <summary>
		/// Exposes the typed key through the untyped interface, boxing it.
		/// </summary>
		object IEntity.Id => Id;
	}

	/// <summary>
	/// Basic entity implementation
	/// </summary>
	/// <typeparam name="TKey">The type of the t key.</typeparam>
	[Serializable()]
	[System.Diagnostics.DebuggerDisplay("Id: {Id}")]
	public abstract class Entity<TKey> : IEntity<TKey> where TKey : struct, System.IComparable
	{
		/// <summary>
		/// Id
		/// </summary>
		[Key]
		public virtual TKey Id { get; set; }

		/// <inheritdoc/>
		[TorraRix.Common.Proxy.NotInterceptable]
		public override int GetHashCode()
		{
			// Hash depends only on Id, so changing Id after the entity is placed in a hash set or
			// dictionary loses it.
			return Id.GetHashCode();
		}
	}
}
