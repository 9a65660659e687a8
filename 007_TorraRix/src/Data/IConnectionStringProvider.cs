/*
 * Declares how data types expose a connection string and a factory for context providers, with
 * both getters excluded from logging and interception.
 */
using TorraRix.Common.Proxy;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Data;

public interface IConnectionStringProvider
{
	string? ConnectionString { [TorraRix.Log.NotLoggable, NotInterceptable] get; }
}

public interface IContextFactory : IConnectionStringProvider
{
	protected internal Func<IContextProvider> ContextFactory { [TorraRix.Log.NotLoggable, NotInterceptable] get; }
}
