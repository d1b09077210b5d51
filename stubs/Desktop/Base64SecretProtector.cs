// Stand-in for the Windows DPAPI protector that the desktop program hands in.
// It only encodes the key as Base64 of its UTF-8 bytes: it protects nothing.
using System.Text;
using Qingyi.Core;

namespace Qingyi.Stubs;

public sealed class Base64SecretProtector : ISecretProtector
{
    public string Protect(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    public string Unprotect(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
}
