// Stand-in for Dropbox.Api (not served here): the current account, a basic (personal) account
// whose home and root namespace is the local folder.
using System.Threading.Tasks;
using Dropbox.Api.Common;
using Dropbox.Api.UsersCommon;

namespace Dropbox.Api.Users
{
    public sealed class FullAccount
    {
        internal FullAccount(AccountType accountType, RootInfo rootInfo)
        {
            AccountType = accountType;
            RootInfo = rootInfo;
        }

        public AccountType AccountType { get; }
        public RootInfo RootInfo { get; }
    }

    public sealed class UsersUserRoutes
    {
        private readonly LocalStore _store;

        internal UsersUserRoutes(LocalStore store) => _store = store;

        public Task<FullAccount> GetCurrentAccountAsync()
        {
            _store.Resolve("", rootAllowed: true);
            // Always a basic account rooted at namespace "1", whatever the token; Dropbox reports
            // the token's own account and namespaces.
            return Task.FromResult(new FullAccount(AccountType.Basic,
                new UserRootInfo(LocalStore.NamespaceId, LocalStore.NamespaceId)));
        }
    }
}

namespace Dropbox.Api.UsersCommon
{
    public sealed class AccountType
    {
        internal static readonly AccountType Basic = new(true);

        private AccountType(bool isBasic) => IsBasic = isBasic;

        public bool IsBasic { get; }
    }
}
