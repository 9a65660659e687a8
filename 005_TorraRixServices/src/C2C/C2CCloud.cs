/*
 * Holds the connection details for one cloud: an id, a name, an access key and secret key, a
 * service URL, extra credential data and the provider type.
 */
using TorraRix.Entities;
using System;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Services.C2C
{
    public struct C2CCloud
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string ServiceUrl { get; set; }
        public string CredentialsData { get; set; }
        public CloudProvider Type { get; set; }
    }

}
