/*
 * Declares the callback type that carries outbound serial text as a SimplSharpString.
 */
using Crestron.SimplSharp;

namespace Janus.Comms
{
    public delegate void StringParamDelegate(SimplSharpString value);
}
