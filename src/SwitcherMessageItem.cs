namespace Janus.Crestron.AudioControl.CMSeries
{
    /// <summary>
    /// One queued message: the text sent, the tag that names it, and the handler its reply goes to.
    /// </summary>
    public class SwitcherMessageItem
    {
        public SwitcherMessageItem(string message, string tag, CrestronSharpMsgHandler.ReplyHandler handler)
        {
            Message = message;
            Tag = tag;
            Handler = handler;
        }

        public string Message { get; private set; }
        public string Tag { get; private set; }
        public CrestronSharpMsgHandler.ReplyHandler Handler { get; private set; }
    }
}
