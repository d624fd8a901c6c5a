namespace CyreTro.Os.JalleNex.Socket
{
    /// <summary>
    /// Has no fields. Only a successful status matters for a renew.
    /// </summary>
    public sealed class SocketSessionsRenewResponse
    { // JSON data object for the socket session renew response
    }
}
