namespace Galtarix.QUANODOR.ServerBrowser
{
    /// <summary>
    /// The query side of the server browser: a client sends "1:&lt;name&gt;:&lt;tcpport&gt;" by UDP
    /// to this port and collects the answers on its TCP port.
    /// </summary>
    public class BroadcastQuery
    {
        /// <summary>
        /// UDP port on which BroadcastListener waits for queries.
        /// </summary>
        public static int DefaultBroadcastPost()
        {
            return 22001;
        }
    }
}
