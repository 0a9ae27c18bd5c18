using System;
using System.IO;
using System.Text.Json;

namespace LorbeFen.Data;

/// <summary>Parametres de connexion au serveur SCD (non secret : une adresse web ne necessite pas DPAPI, contrairement aux identifiants de compte dans <c>LicenceSettings</c>).</summary>
public sealed class ScdServeurSettings
{
    public string UrlBase { get; set; } = "https://scd.cymedor.com";

    /// <summary>
    /// Any missing, unreadable or malformed file, or a JSON null, yields default settings. Load
    /// never throws.
    /// </summary>
    public static ScdServeurSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ScdServeurSettings>(File.ReadAllText(FilePath)) ?? new ScdServeurSettings();
        }
        catch { }
        return new ScdServeurSettings();
    }

    /// <summary>
    /// Write failures are swallowed, so a failed save keeps the previous file and reports nothing.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CymeDor", "SCDCabinet", "serveur.json");
}
