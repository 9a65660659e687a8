/*
 * Account contract that joins the read and write bases with IUserProvider and adds one filtered
 * account report query.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Servives;

namespace TorraRix.Services.Management
{
    public interface IAccountService:  IServiceBaseRead<Account>, IUserProvider, IServiceBaseWrite<Account>
    {
        DTOCollection<AccountReport> GetAccountReport(DTOFilterOption options, Expression<Func<Account, bool>> predicate = null);
    }
}
