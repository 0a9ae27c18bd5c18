using System;
using System.Security.Cryptography;
using System.Text;

namespace LorbeFen.Security;

/// <summary>Protection DPAPI (portée utilisateur courant) des secrets mémorisés sur le poste, rendus en Base64.</summary>
public static class SecretProtector
{
    public static string Protect(string texteEnClair)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(texteEnClair), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string texteProtege)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(texteProtege), null, DataProtectionScope.CurrentUser));
}
