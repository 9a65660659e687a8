namespace TorraRix.Data
{
	/// <summary>
	/// Entry point to wrap a sequence or query as a sorted, paged DTO collection.
	/// </summary>
	public static class DTOExtensions
	{
		/// <summary>
		/// Creates DTO collection from <see cref="IEnumerable{T}"/> and <see cref="DTOFilterOption"/>.
		/// </summary>
		/// <typeparam name="TDTO">The type of the dto.</typeparam>
		/// <param name="source">The source.</param>
		/// <param name="option">The option.</param>
		public static DTOCollection<TDTO> ToDTOCollection<TDTO>(this IEnumerable<TDTO> source, DTOFilterOption option = null) where TDTO : IDTO
			=> new(source, option);
	}
}
