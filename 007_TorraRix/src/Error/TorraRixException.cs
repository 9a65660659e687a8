using TorraRix.Common.Proxy;

namespace TorraRix.Error
{
	/// <summary>
	/// General application exception
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class TorraRixException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixException" /> class.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		/// <param name="level">The level.</param>
		public TorraRixException(string msg, TorraRixExceptionLevel level = TorraRixExceptionLevel.GenericError) : this(msg, null, level)
		{ }
		/// <summary>
		/// Gets the level.
		/// </summary>
		public TorraRixExceptionLevel Level { get; } = TorraRixExceptionLevel.GenericError;

		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixException"/> class.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		/// <param name="innerException">The inner exception.</param>
		/// <param name="level">The level.</param>
		public TorraRixException(string msg, Exception? innerException, TorraRixExceptionLevel level = TorraRixExceptionLevel.GenericError) : base(msg, innerException!) => Level = level;

		/// <summary>
		/// Gets the full error message including inner exceptions indexed.
		/// </summary>
		/// <param name="includeStackTrace">if set to <c>true</c> include stack trace.</param>
		public string GetFullMessage(bool includeStackTrace)
		{
			// Walks the inner-exception chain, writing type name, message and optionally stack
			// trace for each, outermost first.
			Exception? ex = this;
			List<string> l = new();
			while (ex != null)
			{
				l.Add(ex.GetType().FullName);
				l.Add(ex.Message);
				if (includeStackTrace)
				{
					l.Add(ex.StackTrace);
				}
				ex = ex.InnerException;
			}
			// Example: one wrapped exception without stack traces yields four lines, outer type,
			// outer message, inner type, inner message.
			return string.Join(Environment.NewLine, l);
		}
	}
}
