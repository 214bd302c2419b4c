// Stand-in for Crestron's SIMPL# SDK: the string type that crosses the SIMPL+/SIMPL# bridge.
namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
