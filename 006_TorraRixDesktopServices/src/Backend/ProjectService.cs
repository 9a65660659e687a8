/*
 * Covers projects and their links to shared cloud drives, built on SendAsync of
 * HttpClientServiceBase. The CRUD calls send a Project body or an id in the query. The list calls
 * put paging and sort options in the query. The assignment calls create links in bulk and remove
 * them one id at a time. Every method here requires a CancellationToken argument, with no default
 * value.
 */
using System.Net.Http.Json;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix;
using System.Net.Http;
using TorraRix.Servives;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services.Backend;

public class ProjectService : HttpClientServiceBase, IProjectService {
  public ProjectService(HttpClient client)
    :base(client)
  {
  }

  public async Task<Project> InsertProject(string token, Project project, CancellationToken cancellationToken)
  {
   return await SendAsync<Project>(
      httpMethod: HttpMethod.Post,
      url: "/api/project/insert",
      value: project,
      token: token,
      cancellationToken: cancellationToken );
  }

  public async Task<DTOResDesktopObject<Project>> GetProjects(string token, int page, int pagesize,
    string sortfield, bool descending, string name, CancellationToken cancellationToken)
  {
    // The name is escaped, so a name containing '&', '#' or spaces stays a single value, as in
    // GetProjectsWithDetails.
    var url = $"/api/project/get_all?page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
    return await SendAsync<DTOResDesktopObject<Project>>(
      httpMethod: HttpMethod.Get,
      url: url,
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }
  /// <summary>
  /// Unlike GetProjects, this omits an empty name or sortfield instead of sending it empty, escapes
  /// sortfield too, and lowercases descending. With page 2, pagesize 20, descending true, name
  /// "A&amp;B" and a null sortfield, the query is
  /// page=2&amp;pagesize=20&amp;descending=true&amp;name=A%26B.
  /// </summary>
  public async Task<DTOResDesktopObject<ProjectWithDetailsDTO>> GetProjectsWithDetails(string token, int page, int pagesize,
    string sortfield, bool descending, string name, CancellationToken cancellationToken)
  {
    var queryParams = new List<string>
    {
      $"page={page}",
      $"pagesize={pagesize}",
      $"descending={descending.ToString().ToLower()}"
    };

    // IsNullOrEmpty treats null and "" alike, so neither one adds a parameter.
    if (!string.IsNullOrEmpty(name))
      queryParams.Add($"name={Uri.EscapeDataString(name)}");
    
    if (!string.IsNullOrEmpty(sortfield))
      queryParams.Add($"sortfield={Uri.EscapeDataString(sortfield)}");

    // Parameters are joined in insertion order, and the three fixed ones always come first, so the
    // query is never empty and never starts with &.
    var queryString = string.Join("&", queryParams);
    var url = $"/api/project/get_all_with_details?{queryString}";
    return await SendAsync<DTOResDesktopObject<ProjectWithDetailsDTO>>(
      httpMethod: HttpMethod.Get,
      url: url,
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  public async Task<Project> UpdateProject(string token, Project project, CancellationToken cancellationToken)
  {
   return await SendAsync<Project>(
      httpMethod: HttpMethod.Put,
      url: "/api/project/update",
      value: project,
      token: token,
      cancellationToken: cancellationToken );
  }

  public async Task DeleteProject(string token, Guid id, CancellationToken cancellationToken)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: $"/api/project/delete?id={id}",
      value: null,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Lists the links for one project; a null sortfield becomes an empty value, and descending is
  /// sent as True or False.
  /// </summary>
  public async Task<DTOResDesktopObject<SharedCloudDriveProjectDTO>> GetAssignedSharedCloudDrives(string token, int page, int pagesize, string? sortfield, bool descending, System.Guid projectId, CancellationToken cancellationToken)
  {
    var url = $"/api/project/get_assigned_sharedclouddrives?page={page}&projectId={projectId}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
    return await SendAsync<DTOResDesktopObject<SharedCloudDriveProjectDTO>>(
      httpMethod: HttpMethod.Get,
      url: url,
      value: null,
      token: token,
      cancellationToken: cancellationToken);

  }


  /// <summary>
  /// Uses the same DTO and paging as GetAssignedSharedCloudDrives, but filters by drive instead of
  /// by project.
  /// </summary>
  public async Task<DTOResDesktopObject<SharedCloudDriveProjectDTO>> GetAssignedProjects(string token, int page, int pagesize, string? sortfield, bool descending, System.Guid sharedCloudDriveId, CancellationToken cancellationToken)
  {
    var url = $"/api/project/get_assigned_projects?page={page}&sharedCloudDriveId={sharedCloudDriveId}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
    return await SendAsync<DTOResDesktopObject<SharedCloudDriveProjectDTO>>(
      httpMethod: HttpMethod.Get,
      url: url,
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Sends the whole array in one POST; an empty array still makes a request.
  /// </summary>
  public async Task AssignSharedCloudDrive(string token, ProjectSharedCloudDrive[] projectSharedCloudDrive, CancellationToken cancellationToken)
  {
    await SendAsync(
      httpMethod: HttpMethod.Post,
      url: "/api/project/assign_sharedclouddrive",
      value: projectSharedCloudDrive,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Takes a single link id, so removing several links needs one DELETE per id.
  /// </summary>
  public async Task UnAssignSharedCloudDrive(string token, Guid projectSharedCloudDriveId, CancellationToken cancellationToken)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: $"/api/project/unassign_sharedclouddrive?id={projectSharedCloudDriveId}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }
}
