namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Messages the connection handles before anyone else sees them.
    /// </summary>
    public enum ServerMsgType {
        /// <summary>
        /// The server leaves the connection; the client drops the message.
        /// </summary>
        MTServerLeaveReq = 470,
    }
}
