/*
 * Uses the configured client ID, or the machine name when settings or ID is null or empty.
 */
namespace QuaraNo.Services.SseConnection.Common;

public class ClientIdentification
{
    public ClientIdentification(SseSettings sseSettings)
    {
        string clientID = sseSettings?.ClientID;
        ClientID = (string.IsNullOrEmpty(clientID) ? Environment.MachineName : clientID);
    }

    public string ClientID { get; set; }
}
