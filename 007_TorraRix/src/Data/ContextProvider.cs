using Microsoft.EntityFrameworkCore;
using TorraRix.Error;
using TorraRix.Common.Proxy;

namespace TorraRix.Data
{
	/// <summary>
	/// Defines specialized contract for <see cref="DbContext"/> interaction.
	/// </summary>
	/// <typeparam name="TContext">The type of the database context.</typeparam>
	/// <seealso cref="IContextProvider" />
	public interface IContextProvider<TContext> : IContextProvider, IDisposable where TContext : DbContext
	{
		/// <summary>
		/// Gets the context.
		/// </summary>
		/// <value>
		/// The context.
		/// </value>
		[TorraRix.Common.Proxy.NotInterceptable]
		new TContext Context { [Log.NotLoggable, TorraRix.Common.Proxy.NotInterceptable] get; }

		/// <summary>
		/// Gets the context.
		/// </summary>
		/// <value>
		/// The context.
		/// </value>
		DbContext IContextProvider.Context => Context;
	}

	/// <summary>
	/// Provider for <see cref="DbContext"/>. Should be registered to DI container.
	/// </summary>
	/// <seealso cref="IContextProvider" />
	public class ContextProvider : IContextProvider, IDisposable
	{
		/// <summary>
		/// The provider owns this context and disposes it in Dispose.
		/// </summary>
		private readonly DbContext ctx;
		/// <summary>
		/// Initializes a new instance of the <see cref="ContextProvider"/> class.
		/// </summary>
		/// <param name="context">The context.</param>
		public ContextProvider(DbContext context)
		{
			ctx = context ?? throw new ArgumentNullException(nameof(context));
		}

		/// <summary>
		/// Gets the context.
		/// </summary>
		/// <value>
		/// The context.
		/// </value>
		[TorraRix.Common.Proxy.NotInterceptable]
		public virtual DbContext Context { [Log.NotLoggable, TorraRix.Common.Proxy.NotInterceptable] get => ctx; }

		/// <summary>
		/// Fires after successful save completion.
		/// </summary>
		public event EventHandler? AfterSave;

		/// <summary>
		/// Synchronously save changes to DB context.
		/// </summary>
		/// <param name="commitOpenTransaction">
		/// Indicates if current transaction (<see cref="IDbContextTransaction"/> if open transaction) should be commited.
		/// <para/>If open transaction is not present - this parameter will do nothng.
		/// </param>
		/// <exception cref="TorraRixException"></exception>
		[NotInterceptable]
		public virtual void SaveChanges(bool commitOpenTransaction = false)
		{
			// Saving must come before the commit so the pending changes are part of the
			// transaction being committed.
			try
			{
				Context.SaveChanges();

				if (commitOpenTransaction && Context.Database.CurrentTransaction != null)
				{
					Context.Database.CurrentTransaction.Commit();
				}

				// Raised only after a successful save and optional commit; a handler that throws
				// is routed through HandleError as well.
				AfterSave?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				// HandleError always throws, so a failed save never returns normally.
				HandleError(ex);
			}
		}

		/// <summary>
		/// Asynchronously save changes to DB context.
		/// </summary>
		/// <param name="acceptAllChangesOnSuccess">
		/// Indicates whether <see cref="ChangeTracker.AcceptAllChanges" /> is called after the changes have
		///     been sent successfully to the database.
		/// </param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <param name="commitOpenTransaction">
		/// Indicates if current transaction (<see cref="IDbContextTransaction"/> if open transaction) should be commited.
		/// <para/>If open transaction is not present - this parameter will do nothng.
		/// </param>
		/// <returns>Amount of processed entities.</returns>
		/// <exception cref="TorraRixException"></exception>
		[NotInterceptable]
		public virtual async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default, bool commitOpenTransaction = false)
		{
			var res = 0;
			try
			{
				res = await Context.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

				if (commitOpenTransaction && Context.Database.CurrentTransaction != null)
				{
					await Context.Database.CurrentTransaction.CommitAsync();
				}

				AfterSave?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				HandleError(ex);
			}

			// The count stays 0 only if HandleError returned, which it never does.
			return res;
		}
		/// <exception cref="TorraRixException"></exception>
		protected internal static void HandleError(Exception ex)
		{
			// Uses the inner exception because EF wraps the provider's database error inside
			// DbUpdateException.
			var ie = ex.InnerException ?? ex;
			var msg = ie.Message;
			switch (ie)
			{
				case Microsoft.Data.SqlClient.SqlException _:
				case DbUpdateException _:
					// Classification relies on the statement keyword appearing in the database
					// message; DELETE is tested before INSERT and UPDATE, so the first match wins.
					if (msg.Contains("DELETE"))
					{
						throw new TorraRixValidationException("The operation cannot be completed due to data dependency.", ie, "DB_DELETE");
					}
					if (msg.Contains("INSERT"))
					{
						throw new TorraRixValidationException("The operation cannot be completed due to data dependency.", ie, "DB_INSERT");
					}
					if (msg.Contains("UPDATE") || msg.Contains("modified or deleted"))
					{
						throw new TorraRixValidationException("The operation cannot be completed. The entity not found.", ie, "DB_UPDATE");
					}
					break;
			}
			// Any unrecognized error, including non-database ones, becomes a generic
			// TorraRixException wrapping the inner cause.
			throw new TorraRixException(ie.Message, ie);
		}
		[NotInterceptable]
		void IDisposable.Dispose()
		{
			try
			{
				// An uncommitted transaction is rolled back on disposal, so work not saved with
				// commitOpenTransaction is discarded.
				if (Context.Database.CurrentTransaction != null)
				{
					Context.Database.CurrentTransaction.Rollback();
				}
			}
			finally
			{
				// The context is disposed even if the rollback throws.
				Context.Dispose();
			}
		}
	}
	/// <summary>
	/// Provider for specified <see cref="DbContext"/>. Should be registered to DI container.
	/// </summary>
	/// <typeparam name="TContext">The type of the database context.</typeparam>
	/// <seealso cref="ContextProvider" />
	/// <seealso cref="IContextProvider{T}" />
	public partial class ContextProvider<TContext> : ContextProvider, IContextProvider<TContext> where TContext : DbContext
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ContextProvider{T}"/> class.
		/// </summary>
		/// <param name="context">The context.</param>
		public ContextProvider(TContext context) : base(context) { }

		/// <summary>
		/// Gets the typed context.
		/// </summary>
		[TorraRix.Common.Proxy.NotInterceptable]
		public new TContext Context { [Log.NotLoggable, TorraRix.Common.Proxy.NotInterceptable] get => (TContext)base.Context; }
	}
}
