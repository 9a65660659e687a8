// Stand-in for Box.V2 (not served here): configuration, session, models, request objects and the
// error type of the Box SDK, with the members a file provider uses.
using System;
using System.Collections.Generic;
using System.Net;

namespace Box.V2.Config
{
    public interface IBoxConfig
    {
        string ClientId { get; }
        string ClientSecret { get; }
        Uri RedirectUri { get; }
    }

    public class BoxConfig(string clientId, string clientSecret, Uri redirectUri) : IBoxConfig
    {
        public string ClientId { get; } = clientId;
        public string ClientSecret { get; } = clientSecret;
        public Uri RedirectUri { get; } = redirectUri;
        /// <summary>Kept only: the stand-in sends nothing to it.</summary>
        public Uri BoxApiUri { get; internal set; } = new Uri("https://api.box.com/2.0/");
    }

    public class BoxConfigBuilder(string clientId, string clientSecret, Uri redirectUri)
    {
        private Uri _apiUri;

        public BoxConfigBuilder SetBoxApiUri(Uri boxApiUri)
        {
            _apiUri = boxApiUri;
            return this;
        }

        public IBoxConfig Build()
        {
            var config = new BoxConfig(clientId, clientSecret, redirectUri);
            if (_apiUri != null) config.BoxApiUri = _apiUri;
            return config;
        }
    }
}

namespace Box.V2.Auth
{
    public class OAuthSession(string access_token, string refresh_token, int expires_in, string token_type)
    {
        public string AccessToken { get; } = access_token;
        public string RefreshToken { get; } = refresh_token;
        /// <summary>Seconds the access token stays valid.</summary>
        public int ExpiresIn { get; } = expires_in;
        public string TokenType { get; } = token_type;
    }
}

namespace Box.V2.Models
{
    public class BoxItem
    {
        public string Id { get; internal set; }
        /// <summary>"file" or "folder".</summary>
        public string Type { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>Bytes; for a folder, the total of everything in it.</summary>
        public long? Size { get; internal set; }
        public DateTimeOffset? CreatedAt { get; internal set; }
        public DateTimeOffset? ModifiedAt { get; internal set; }
        /// <summary>Null for the root folder ("0").</summary>
        public BoxFolder Parent { get; internal set; }
    }

    public class BoxFile : BoxItem { }

    public class BoxFolder : BoxItem { }

    public class BoxCollection<T> where T : class
    {
        public int TotalCount { get; internal set; }
        public List<T> Entries { get; internal set; }
        public int Offset { get; internal set; }
        public int Limit { get; internal set; }
    }
}

namespace Box.V2.Models
{
    /// <summary>Points at an item by id, e.g. the parent folder of a request.</summary>
    public class BoxRequestEntity
    {
        public string Id { get; set; }
    }

    public class BoxItemRequest
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public BoxRequestEntity Parent { get; set; }
    }

    public class BoxFileRequest : BoxItemRequest { }

    public class BoxFolderRequest : BoxItemRequest { }
}

namespace Box.V2.Exceptions
{
    public class BoxError
    {
        /// <summary>Box's error code, e.g. "not_found", "item_name_in_use", "folder_not_empty".</summary>
        public string Code { get; internal set; }
        public string Message { get; internal set; }
    }

    public class BoxException : Exception
    {
        internal BoxException(HttpStatusCode status, string code, string message) : base($"{code}: {message}")
        {
            StatusCode = status;
            Error = new BoxError { Code = code, Message = message };
        }

        public HttpStatusCode StatusCode { get; }
        public BoxError Error { get; }
    }
}
