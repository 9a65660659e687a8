// Stand-in for Dropbox.Api (not served here): namespace roots. The local folder is one namespace
// (id "1"), which is both the home and the root namespace of the account.
namespace Dropbox.Api.Common
{
    public abstract class RootInfo
    {
        internal RootInfo(string homeNamespaceId, string rootNamespaceId)
        {
            HomeNamespaceId = homeNamespaceId;
            RootNamespaceId = rootNamespaceId;
        }

        public string HomeNamespaceId { get; }
        public string RootNamespaceId { get; }
        public bool IsUser => this is UserRootInfo;
        public UserRootInfo AsUser => this as UserRootInfo;
        public bool IsTeam => this is TeamRootInfo;
        public TeamRootInfo AsTeam => this as TeamRootInfo;
    }

    public sealed class UserRootInfo(string homeNamespaceId, string rootNamespaceId) : RootInfo(homeNamespaceId, rootNamespaceId);

    /// <summary>No team accounts exist here; the type is there for the callers that test for one.</summary>
    public sealed class TeamRootInfo(string homeNamespaceId, string rootNamespaceId) : RootInfo(homeNamespaceId, rootNamespaceId);

    public abstract class PathRoot
    {
        private PathRoot() { }

        /// <summary>Acts in the namespace with this id.</summary>
        public sealed class Root : PathRoot
        {
            public Root(string value) => Value = value;
            public string Value { get; }
        }
    }
}
