/*
 * Declares paired string transforms, Protect and Unprotect, each returning a string.
 */
using System.Security.Cryptography;

namespace Qingyi.Core;

public interface ISecretProtector
{
    string Protect(string value);
    string Unprotect(string value);
}
