using TorraRix.Common;
using TorraRix.Entities;

// Contracts of the entity services that add no members beyond the shared read/write base.

namespace TorraRix.Services
{
    /// <summary>
    /// Marker of option classes bound from configuration.
    /// </summary>
    public interface IServiceOptions : IOptionBase { }

    public interface IStorageApiKeyService : IEntityServiceBase<StorageApiKey> { }
}

namespace TorraRix.Services.Common
{
    public interface IProductPackageService : IEntityServiceBase<ProductPackage> { }

    public interface IProductFeatureService : IEntityServiceBase<ProductFeature> { }
}

namespace TorraRix.Services.Services
{
    public interface IFastrServerService : IEntityServiceBase<FastrServer> { }
}

namespace TorraRix.Services.Management
{
    public interface IApiTokenService : IEntityServiceBase<ApiToken> { }

    public interface IAccountLogSettingService : IEntityServiceBase<AccountLogSetting> { }

    public interface IOktaSSOService : IEntityServiceBase<OktaSSO> { }

    public interface IEntraIDSSOService : IEntityServiceBase<EntraIDSSO> { }

    public interface ISamlSSOService : IEntityServiceBase<SamlSSO> { }
}
