// Stand-in for the DZen SHA3 package, which no registry here serves.
// Only SHA3.Create() is called (Evbetro.Core SecurityService); it gives a standard SHA3-256
// HashAlgorithm by handing on to the SHA3.Net package.
namespace DZen.Security.Cryptography;

public static class SHA3
{
    public static System.Security.Cryptography.HashAlgorithm Create() => global::SHA3.Net.Sha3.Sha3256();
}
