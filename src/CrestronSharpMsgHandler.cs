using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Janus.Comms;
using Janus.MessageHandler;

namespace Janus.Crestron.AudioControl.CMSeries
{
    /// <summary>
    /// Sends a Switcher's messages over one link, one at a time and in the order given, each
    /// followed by a carriage return. The reply to a message is the text that arrives after it
    /// until the line has been quiet for REPLY_QUIET_MS; a reply that has not begun within
    /// REPLY_START_MS ends the wait with nothing. A non-empty reply, trimmed, goes with the
    /// message to its handler, and then the next message goes out.
    /// </summary>
    public class CrestronSharpMsgHandler : MessageHandlerBase, IDisposable
    {
        public delegate void ReplyHandler(string data, SwitcherMessageItem lastMsg);

        private const int REPLY_START_MS = 1000;
        private const int REPLY_QUIET_MS = 50;

        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(CrestronSharpMsgHandler).FullName);

        // A null item ends the sending thread.
        private readonly BlockingCollection<SwitcherMessageItem> _queue = new BlockingCollection<SwitcherMessageItem>();
        private readonly StringBuilder _reply = new StringBuilder();
        private CommsLink _link;

        // The owner's replies reach it through each message's handler, so nothing else of it is kept.
        public CrestronSharpMsgHandler(Switcher owner)
        {
        }

        public void Initialize(CommsLink link)
        {
            _link = link;
            _link.Received = Received;
            _link.ConnectionChanged = SetConnectState;

            Thread sender = new Thread(SendQueued);
            sender.IsBackground = true;
            sender.Name = "CrestronSharpMsgHandler";
            sender.Start();
        }

        public void OpenComms()
        {
            _link.Open();
        }

        public void CloseComms()
        {
            try
            {
                if (_link != null)
                    _link.Close();
            }
            catch (Exception ex)
            {
                DBG.w("CloseComms: " + ex.Message);
            }
        }

        public void Dispose()
        {
            CloseComms();
            _queue.Add(null);
        }

        public void SendMessage(string msg, string tag)
        {
            SendMessage(msg, tag, null);
        }

        public void SendMessage(string msg, string tag, ReplyHandler handler)
        {
            if ((_link == null) || !IsConnected)
            {
                DBG.w("Not connected, dropped " + tag + ": " + msg);
                return;
            }
            _queue.Add(new SwitcherMessageItem(msg, tag, handler));
        }

        private void SendQueued()
        {
            SwitcherMessageItem item;
            while ((item = _queue.Take()) != null)
            {
                try
                {
                    Exchange(item);
                }
                catch (Exception ex)
                {
                    DBG.e("Message " + item.Tag + " failed: " + ex.Message);
                }
            }
        }

        private void Exchange(SwitcherMessageItem item)
        {
            if (!IsConnected)
            {
                DBG.w("Not connected, dropped " + item.Tag + ": " + item.Message);
                return;
            }

            lock (_reply)
            {
                _reply.Length = 0;
            }
            DBG.v("send " + item.Message);
            _link.Send(item.Message + "\r");

            string reply = WaitForReply().Trim();
            DBG.v("reply to " + item.Tag + ": " + reply);
            if ((item.Handler != null) && (reply.Length > 0))
                item.Handler(reply, item);
        }

        private string WaitForReply()
        {
            lock (_reply)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(REPLY_START_MS);
                while (_reply.Length == 0)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return "";
                    Monitor.Wait(_reply, left);
                }

                int seen;
                do
                {
                    seen = _reply.Length;
                    Monitor.Wait(_reply, REPLY_QUIET_MS);
                } while (_reply.Length != seen);

                return _reply.ToString();
            }
        }

        private void Received(string text)
        {
            lock (_reply)
            {
                _reply.Append(text);
                Monitor.PulseAll(_reply);
            }
        }
    }
}
