namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Represent a Compare Materials Requst
    /// </summary>
    public struct CompareMaterialsRequest
    {
        /// <summary>
        /// Renaming these, including their spelling, changes the serialized field names.
        /// </summary>
        public int MatrialId1 { get; set; }
        public int MatrialId2 { get; set; }
    }


}
