/*
 * Initialise stores the address, port and buffer size and must come before Open, because Read uses
 * them. Each Open makes a fresh TcpClient and starts a background reader that connects, passes
 * each read on as text and, on any ending, closes that client and reports the link down. Send
 * writes on the caller's thread, through whichever client _client holds at the time.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Janus.Comms
{
    /// <summary>
    /// A TCP client link. Open connects and reads on a thread of its own; the link reports
    /// connected once the connection stands, and disconnected when the peer closes it, the socket
    /// fails or Close is called.
    /// </summary>
    public class TCPSocketClient : CommsLink
    {
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(TCPSocketClient).FullName);

        private string _address;
        private int _port;
        private int _bufferSize;
        private TcpClient _client;

        public void Initialise(string address, int port, int bufferSize)
        {
            _address = address;
            _port = port;
            _bufferSize = bufferSize;
        }

        public override void Open()
        {
            _client = new TcpClient();
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Name = "TCPSocketClient " + _address + ":" + _port;
            // The client goes in as the thread's argument, so Read closes the one it opened even
            // if a later Open replaces _client.
            reader.Start(_client);
        }

        private void Read(object state)
        {
            TcpClient client = (TcpClient)state;
            // _bufferSize must be above zero: with a zero-length buffer, Read returns 0 at once
            // and the link ends as if the peer had closed it.
            byte[] buffer = new byte[_bufferSize];
            try
            {
                client.Connect(_address, _port);
                ReportConnectionChanged(true);
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // ASCII decoding turns each byte above 127 into '?'. One read may hold part of
                    // a reply or several replies, and CrestronSharpMsgHandler appends them until
                    // the line goes quiet.
                    ReportReceived(Encoding.ASCII.GetString(buffer, 0, count));
                }
            }
            catch (Exception ex)
            {
                DBG.w("TCP link to " + _address + ":" + _port + " ended: " + ex.Message);
            }
            // Reached after a clean end or after any failure, including Close from another thread,
            // which makes the blocked read throw. The disconnect report therefore always comes
            // from this thread.
            client.Close();
            ReportConnectionChanged(false);
        }

        public override void Close()
        {
            if (_client != null)
                _client.Close();
        }

        public override void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            // This throws if Open was never called or the socket is not connected.
            // CrestronSharpMsgHandler's sending thread catches such errors per message.
            _client.GetStream().Write(bytes, 0, bytes.Length);
        }
    }
}
