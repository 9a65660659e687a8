using TorraRix.Entities;

namespace TorraRix.Desktop.Agent.Controllers
{
    /// <summary>
    /// Request body of a transfer between two Fastr servers; the account ids go to the transfer
    /// history only.
    /// </summary>
    public class FastrServerTransferRequest
    {
        public string SourceServerUrl { get; set; } = null!;
        public string SourceBucket { get; set; } = null!;
        public string SourcePath { get; set; } = null!;
        public string TargetServerUrl { get; set; } = null!;
        public string TargetBucket { get; set; } = null!;
        public string TargetPath { get; set; } = null!;
        public Guid? SourceAccountId { get; set; }
        public Guid? TargetAccountId { get; set; }
    }

    public class FastrServerTransferResponse
    {
        public string TransferId { get; set; } = null!;
        public string Message { get; set; } = null!;
        public string Status { get; set; } = null!;
    }

    /// <summary>
    /// State of a server, P2P or client transfer kept by the agent. Status is free text
    /// ("pending", "running", "completed", "cancelled", "failed", "error", ...); EndTime is
    /// DateTime.MinValue while the transfer runs.
    /// </summary>
    public class FastrServerTransferStatus
    {
        public string TransferId { get; set; } = null!;
        public string Status { get; set; } = null!;
        public long BytesTransferred { get; set; }
        public long TotalBytes { get; set; }
        public double Progress { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string? ErrorMessage { get; set; }
        public string? SourceServerUrl { get; set; }
        public string? SourceBucket { get; set; }
        public string? SourcePath { get; set; }
        public string? TargetServerUrl { get; set; }
        public string? TargetBucket { get; set; }
        public string? TargetPath { get; set; }
        public Guid? SourceAccountId { get; set; }
        public CloudProvider? SourceAccountType { get; set; }
        public string? SourceAccountServiceUrl { get; set; }
        public string? SourceAccountAccessKey { get; set; }
        public string? SourceAccountSecretKey { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new();
    }
}
