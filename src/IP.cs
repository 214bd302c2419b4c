/*
 * Checks dotted IPv4 text by hand: it splits on dots, then reads each part's digits and tests the
 * value.
 */
namespace Janus.Utils
{
    public static class IP
    {
        /// <summary>
        /// True for four dot-separated whole numbers from 0 to 255, such as "192.168.1.20".
        /// </summary>
        public static bool validateIPv4Address(string address)
        {
            if (address == null)
                return false;

            string[] parts = address.Split('.');
            if (parts.Length != 4)
                return false;

            foreach (string part in parts)
            {
                // The three-digit cap keeps the value under 1000, so the sum cannot overflow. An
                // empty part, as from "1..2.3", fails, while leading zeros pass: "007" reads as 7.
                if ((part.Length == 0) || (part.Length > 3))
                    return false;

                int value = 0;
                foreach (char c in part)
                {
                    if ((c < '0') || (c > '9'))
                        return false;
                    // Builds the number one digit at a time: "25" gives 0*10+2 = 2, then 2*10+5 =
                    // 25.
                    value = value * 10 + (c - '0');
                }
                if (value > 255)
                    return false;
            }
            return true;
        }
    }
}
