namespace TorraRix.Error
{
	/// <summary>
	/// Represents TorraRix Business/Domain Layer Validation Exception
	/// </summary>
	/// <seealso cref="TorraRixException" />
	public class TorraRixValidationException : TorraRixException
	{
		/// <summary>
		/// Gets the code of the data base error.
		/// <para/>If error caused by DB exception, this property will indicate a specific error code.
		/// <para/>You may set your own predefined error codes for Domain Validation Exception
		/// </summary>
		public string ErrorCode { get; }
		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixValidationException"/> class.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		/// <param name="errorCode">The error code.</param>
		public TorraRixValidationException(string msg, string errorCode = "DEFAULT") : this(msg, null, errorCode)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixValidationException" /> class.
		/// </summary>
		/// <param name="msg">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		/// <param name="errorCode">The error code.</param>
		public TorraRixValidationException(string msg, Exception? innerException, string errorCode = "DEFAULT") : base(msg, innerException, TorraRixExceptionLevel.ValidationError) => ErrorCode = errorCode;

		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixValidationException"/> class with inherited type.
		/// </summary>
		/// <param name="msg">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		/// <param name="level">The level.</param>
		/// <param name="errorCode">The error code.</param>
		protected TorraRixValidationException(string msg, Exception? innerException, TorraRixExceptionLevel level = TorraRixExceptionLevel.ValidationError, string errorCode = "DEFAULT")
			: base(msg, innerException, level)
		{
			// Lets subclasses choose their own level while keeping the error code; the public
			// constructors always fix ValidationError.
			ErrorCode = errorCode;
		}
	}

	/// <summary>
	/// TorraRix Security Exception
	/// </summary>
	/// <seealso cref="TorraRixValidationException" />
	public class TorraRixSecurityException : TorraRixValidationException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixSecurityException" /> class.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		/// <param name="errorCode">The error code.</param>
		public TorraRixSecurityException(string msg, string errorCode = "SECURITY") : this(msg, innerException: null, errorCode: errorCode)
		{ }
		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixSecurityException" /> class.
		/// </summary>
		/// <param name="msg">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		/// <param name="errorCode">The error code.</param>
		public TorraRixSecurityException(string msg, Exception? innerException, string errorCode = "SECURITY") : base(msg, innerException, TorraRixExceptionLevel.Fatal, errorCode)
		{ }
	}

	/// <summary>
	/// TorraRix Exception: Entity not found
	/// </summary>
	/// <seealso cref="TorraRixValidationException" />
	public class TorraRixNotFoundException : TorraRixValidationException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixNotFoundException" /> class.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		/// <param name="errorCode">The error code.</param>
		public TorraRixNotFoundException(string msg, string errorCode = "NOT_FOUND") : this(msg, innerException: null, errorCode: errorCode)
		{ }
		/// <summary>
		/// Initializes a new instance of the <see cref="TorraRixNotFoundException" /> class.
		/// </summary>
		/// <param name="msg">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		/// <param name="errorCode">The error code.</param>
		public TorraRixNotFoundException(string msg, Exception? innerException, string errorCode = "NOT_FOUND") : base(msg, innerException, TorraRixExceptionLevel.Fatal, errorCode)
		{ }
	}
}
