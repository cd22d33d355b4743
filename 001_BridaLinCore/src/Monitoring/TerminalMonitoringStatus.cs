/*
 * Lists the four states a terminal's monitoring status can take.
 */
namespace BridaLin.Core.Monitoring
{
    public enum TerminalMonitoringStatus { ONLINE, OFFLINE, ALERT, REVOKED }
}
