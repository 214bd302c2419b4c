namespace Janus.Comms
{
    /// <summary>
    /// A serial port that SIMPL owns: outbound text leaves through SerialTxDelegate and inbound
    /// text arrives through SimplRxSerialMessage. It is connected as soon as it is opened.
    /// </summary>
    public class J_SerialPort : CommsLink
    {
        public StringParamDelegate SerialTxDelegate { get; set; }

        public void SimplRxSerialMessage(string msg)
        {
            ReportReceived(msg);
        }

        public override void Open()
        {
            ReportConnectionChanged(true);
        }

        public override void Close()
        {
            ReportConnectionChanged(false);
        }

        public override void Send(string text)
        {
            if (SerialTxDelegate != null)
                SerialTxDelegate(text);
        }
    }
}
