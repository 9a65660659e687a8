/*
 * Project service contract: the inherited read and write operations plus one filtered query that
 * returns projects with their details as DTOs.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.CloudDrive
{
    public interface IProjectService: IServiceBaseRead<Project>, IServiceBaseWrite<Project>
    {
        DTOCollection<ProjectWithDetailsDTO> GetAllWithDetails(Expression<Func<Project, bool>> predicate, DTOFilterOption option);
    }
}
