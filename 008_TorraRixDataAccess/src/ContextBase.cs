/*
 * Extends an Entity Framework Core context so each save first runs an overridable logging step,
 * and replaces the public Database facade with one that routes transaction calls to the facade the
 * context created itself. Both constructors capture that original facade before swapping in the
 * replacement. The transaction helpers at the bottom go through the replacement, which then
 * forwards to the original.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.DataAccess
{
    /// <summary>
    /// Base context with a logging hook and transaction helpers
    /// </summary>
    public abstract class ContextBase : DbContext
    {
        /// <summary>
        /// Write logs while CRUD
        /// </summary>
        public bool LoggingEnabled { get; set; } = true;

        /// <summary>
        /// The facade the base DbContext built for this context; the replacement facade sends every
        /// transaction call here.
        /// </summary>
        private readonly DatabaseFacade OriginalDatabase;

        public ContextBase(DbContextOptions options) : base(options)
        {
            // base.Database reads the DbContext implementation explicitly, so it still returns the
            // framework's facade rather than the overriding property assigned below.
            OriginalDatabase = base.Database;
            Database = new InternalDatabaseFacade(this);
        }

        public ContextBase()
        {
            OriginalDatabase = base.Database;
            Database = new InternalDatabaseFacade(this);
        }

        /// <summary>
        /// Overrides only begin, commit and rollback (sync and async) and forwards each unchanged,
        /// with the same cancellation token, to the captured original facade.
        /// </summary>
        private sealed class InternalDatabaseFacade : DatabaseFacade
        {
            private readonly ContextBase _context;

            public InternalDatabaseFacade(ContextBase context) : base(context)
            {
                _context = context;
            }

            public override IDbContextTransaction BeginTransaction()
            {
                return _context.OriginalDatabase.BeginTransaction();
            }

            public override Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
            {
                return _context.OriginalDatabase.BeginTransactionAsync(cancellationToken);
            }

            public override void CommitTransaction()
            {
                _context.OriginalDatabase.CommitTransaction();
            }

            public override Task CommitTransactionAsync(CancellationToken cancellationToken = default)
            {
                return _context.OriginalDatabase.CommitTransactionAsync(cancellationToken);
            }

            public override void RollbackTransaction()
            {
                _context.OriginalDatabase.RollbackTransaction();
            }

            public override Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
            {
                return _context.OriginalDatabase.RollbackTransactionAsync(cancellationToken);
            }
        }
        #region override method

        /// <summary>
        /// Overload DatabaseFacade[DbContextTransaction] -> [IDbContextTransaction]
        /// </summary>
        public override DatabaseFacade Database { get; }
        /// <summary>
        /// DbContext.SaveChanges() without arguments calls this overload, so that path runs
        /// SaveLogs too.
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            // Runs while the change tracker still holds the pending entries, so an override can
            // read them; it also runs when the save that follows then throws.
            SaveLogs();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        /// <summary>
        /// The async path keeps the same order, with SaveLogs running synchronously before the
        /// awaited base save.
        /// </summary>
        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            SaveLogs();
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        #endregion

        /// <summary>
        /// Override this method to write logs
        /// </summary>
        protected virtual void SaveLogs()
        {
        }

        #region DbContextTransaction

        /// <summary>
        /// turn on [DbContextTransaction] for connection in [One Context]
        /// </summary>
        public virtual IDbContextTransaction BeginTransaction() => Database.BeginTransaction();
        /// <summary>
        /// Database is the replacement facade, so this call ends on the original facade's
        /// BeginTransactionAsync.
        /// </summary>
        public virtual async Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default) => await Database.BeginTransactionAsync(cancellationToken);
        /// <summary>
        /// Commit [DbContextTransaction]
        /// </summary>
        public virtual void CommitTransaction() => Database.CommitTransaction();
        /// <summary>
        /// Commits through the same forwarding chain as BeginTransaction.
        /// </summary>
        public virtual async Task CommitTransactionAsync(CancellationToken cancellationToken = default) => await Database.CommitTransactionAsync(cancellationToken);
        /// <summary>
        /// Reset all changes for connections in [One Context]
        /// </summary>
        public virtual void RollbackTransaction() => Database.RollbackTransaction();
        /// <summary>
        /// Rolls back through the same forwarding chain and passes the caller's cancellation token
        /// along.
        /// </summary>
        public virtual async Task RollbackTransactionAsync(CancellationToken cancellationToken = default) => await Database.RollbackTransactionAsync(cancellationToken);


        #endregion
    }
}
