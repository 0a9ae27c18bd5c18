/*
 * Returns a persistent machine token, reusing the trimmed file content when it is not blank.
 * Otherwise it generates a new 32-hex-digit GUID and writes it. The token is returned even if
 * writing fails, and in that case the next call produces a different one.
 */
using System;
using System.IO;

namespace LorbeFen.Licensing;

/// <summary>Identifiant machine stable (GUID stocke dans %APPDATA%).</summary>
public static class MachineTokenStore
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorbeFen", "machine_token.txt");

    public static string ObtenirOuCreer()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var existant = File.ReadAllText(FilePath).Trim();
                if (existant.Length > 0) return existant;
            }
        }
        catch { }

        var nouveau = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, nouveau);
        }
        catch { }
        return nouveau;
    }
}
