/*
 * User group contract: the inherited read and write operations plus one filtered query that
 * returns groups with details as DTOs.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.Management
{
    public interface IUserGroupService : IServiceBaseRead<UserGroup>, IServiceBaseWrite<UserGroup>
    {
        DTOCollection<UserGroupWithDetailsDTO> GetAllWithDetails(Expression<Func<UserGroup, bool>> predicate, DTOFilterOption option);
    }
}
