// Stand-in for CyreTro.Tcp, the control-point library's TCP layer: the server factory the app's
// start hands on and the per-session diagnostics an HTTP server reports. No caller reads a member.
namespace CyreTro.Tcp
{
    public interface ITcpServerFactory
    {
    }

    public interface ITcpSessionDiagnostics
    {
    }
}
