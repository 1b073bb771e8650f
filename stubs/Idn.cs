// Stand-in for the panel's IDN library: converts a domain name to its ASCII (punycode) form
// through System.Globalization.IdnMapping.
using System.Globalization;

namespace psa.idna
{
    public static class Idn
    {
        private static readonly IdnMapping s_mapping = new IdnMapping();

        public static string ToAscii(string name)
        {
            return s_mapping.GetAscii(name);
        }
    }
}
