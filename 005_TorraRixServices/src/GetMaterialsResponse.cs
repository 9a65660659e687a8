/*
 * Reply listing materials, each deserialized into a Material.
 */
using System.Collections.Generic;

namespace TorraRix.Services;
public class GetMaterialsResponse
{
    public List<Material> Materials { get; set; }
}
