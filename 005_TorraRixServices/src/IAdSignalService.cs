using TorraRix.Servives;
using TorraRix.Entities;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using TorraRix.Common;

namespace TorraRix.Services
{
    /// <summary>
    /// Settings for reaching AdSignal: user id, API token and base URL.
    /// </summary>
    public interface IAdSignalOptions : IOptionBase
    {
        int UserId { get; }

        string ApiToken { get; }

        Uri BaseAddress { get; }
    }

    /// <summary>
    /// Represents a service contract for interacting with the AdSignal platform, providing methods to create 
    /// sessions, create and retrieve materials, and compare multiple materials.
    /// </summary>
    /// <remarks>The IAdSignalService interface defines the core operations required to authenticate with AdSignal, manage digital marketing 
    /// materials, and perform material analysis and comparison. Implementations of this interface should handle  authentication, secure session management, and error handling for all supported operations. All operations are  asynchronous and return tasks representing the result of the operation. This interface is intended for use in  scenarios such as digital asset management, campaign analysis, and automated content evaluation for marketing 
    /// applications.</remarks>
    public interface IAdSignalService : IServiceBase
    {
        /// <summary>
        /// userId is nullable; the caller supplies credentials per call instead of reading them
        /// from options.
        /// </summary>
        Task<CreateSessionResponse> CreateSession(int? userId, string apiToken);
        Task<CreateMaterialResponse> CreateMaterial(CreateMaterialRequest request);

        /// <summary>
        /// page is nullable; query holds filter pairs passed by name.
        /// </summary>
        Task<List<Material>> GetMaterials(int? page, Dictionary<string, string> query);

        Task<Material> GetMaterialById(int id);

        /// <summary>
        /// Takes a list of material ids to compare together.
        /// </summary>
        Task<CompareMaterialsResponse> CompareMaterials(List<int> materialIds);

    }
}
