/*
 * Value type carrying an operation, endpoint address, HTTP method, Origion string and optional
 * data.
 */
namespace TorraRix.Desktop.Services.Core;

public struct AppNotification
{
    public OperationType Operation {  get; set; }
    public string EndpointAddress { get; set; }
    public string HttpMethod { get; set; }
    public string Origion { get; set; }
    public string? Data { get; set; }

}
