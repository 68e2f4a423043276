// Stand-in for Crestron's SIMPL# cryptography on the control processor: hands on to .NET's MD5.
namespace Crestron.SimplSharp.Cryptography
{
    public static class MD5
    {
        public static System.Security.Cryptography.MD5 Create()
        {
            return System.Security.Cryptography.MD5.Create();
        }
    }
}
