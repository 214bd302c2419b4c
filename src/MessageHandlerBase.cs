/*
 * Keeps a handler's connection state as an int and tells subscribers each time it is set; derived
 * classes call SetConnectState, and others read IsConnected.
 */
namespace Janus.MessageHandler
{
    /// <summary>
    /// Connection state of a message handler, reported as CONNECTED (32767) or NOT_CONNECTED (0)
    /// to whoever subscribes to onConnectStateChanged.
    /// </summary>
    public abstract class MessageHandlerBase
    {
        public const int CONNECTED = 32767;
        public const int NOT_CONNECTED = 0;

        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);

        public event ConnectStateChangedEventHandler onConnectStateChanged;

        private int _connectState = NOT_CONNECTED;

        public bool IsConnected
        {
            get { return _connectState == CONNECTED; }
        }

        /// <summary>
        /// The event fires on every call, even when the state is unchanged, so a second true
        /// reports newState 32767 and oldState 32767.
        /// </summary>
        protected void SetConnectState(bool connected)
        {
            int oldState = _connectState;
            _connectState = connected ? CONNECTED : NOT_CONNECTED;

            // The copy to a local means a subscriber removed on another thread cannot leave null
            // between the check and the call.
            ConnectStateChangedEventHandler handler = onConnectStateChanged;
            if (handler != null)
                handler(_connectState, oldState);
        }
    }
}
