using System;

namespace Janus.Comms
{
    /// <summary>
    /// The physical link a message handler talks through: TCPSocketClient or J_SerialPort.
    /// The handler hands outbound text to Send and is told of inbound text and of each change of
    /// connection state.
    /// </summary>
    public abstract class CommsLink
    {
        public Action<string> Received { get; set; }
        public Action<bool> ConnectionChanged { get; set; }

        public abstract void Open();
        public abstract void Close();
        public abstract void Send(string text);

        protected void ReportReceived(string text)
        {
            Action<string> received = Received;
            if (received != null)
                received(text);
        }

        protected void ReportConnectionChanged(bool connected)
        {
            Action<bool> connectionChanged = ConnectionChanged;
            if (connectionChanged != null)
                connectionChanged(connected);
        }
    }
}
