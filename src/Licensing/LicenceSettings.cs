/*
 * Keeps the remembered email, protected password and secondary identifier as indented JSON under
 * the roaming application data folder. Load returns a fresh empty instance when the file is
 * missing, unreadable, malformed or deserializes to null. Save and Clear swallow every I/O error,
 * so disk access never raises an exception to callers. A password should be set through Definir so
 * that only its protected form is stored, and MotDePasseEnClair reverses that on read.
 */
using System;
using System.IO;
using System.Text.Json;
using LorbeFen.Security;

namespace LorbeFen.Licensing;

/// <summary>Identifiants memorises sur le poste (mot de passe protege via DPAPI) pour une reconnexion silencieuse au demarrage.</summary>
public sealed class LicenceSettings
{
    public string Email { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    /// <summary>Identifiant secondaire (poste ou utilisateur nomme) — vide = connexion directe avec le compte principal.</summary>
    public string Identifiant { get; set; } = "";

    /// <summary>
    /// Both email and stored password must be non-empty, while the identifier may stay empty.
    /// </summary>
    public bool EstRenseigne => Email.Length > 0 && ProtectedPassword.Length > 0;

    public static LicenceSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LicenceSettings>(File.ReadAllText(FilePath)) ?? new LicenceSettings();
        }
        catch
        {
        }
        return new LicenceSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorbeFen", "licence.json");

    /// <summary>
    /// Excluded from JSON so Save never writes the clear password back to disk.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string MotDePasseEnClair => SecretProtector.Unprotect(ProtectedPassword);

    public void Definir(string email, string motDePasseEnClair, string identifiant = "")
    {
        Email = email;
        ProtectedPassword = SecretProtector.Protect(motDePasseEnClair);
        Identifiant = identifiant;
    }
}
