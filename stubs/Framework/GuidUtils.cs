// Stand-in for the maker's framework (GALREVAN.Framework.Common.GuidUtils): a Guid derived from a
// string, the same string always giving the same Guid (MD5 of its UTF-8 bytes).
using System.Security.Cryptography;
using System.Text;

namespace GALREVAN.Framework.Common
{
    public static class GuidUtils
    {
        public static Guid GenerateGuidFromString(string input)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }
}
