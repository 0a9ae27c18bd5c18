/*
 * Fetches version.json, reads the version and url from its "scdcabinet" object, and compares the
 * parsed version with the local one. VerifierAsync never throws. A missing or non-object entry or
 * an unparseable version gives a negative result with no error, and any exception, including the
 * five-second timeout, gives a negative result carrying the exception message. TelechargerAsync
 * saves the downloaded bytes into the temp folder and returns the path, letting any failure reach
 * the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LorbeFen.Licensing;

public record ResultatVerificationMiseAJour(bool DisponibleNouvelleVersion, string? VersionServeur, string? UrlTelechargement, string? Erreur = null);

/// <summary>Telecharge version.json depuis le serveur de licences et compare avec la version locale. Best effort : un échec réseau ne bloque jamais le lancement.</summary>
public static class MiseAJourVerificateur
{
    public static async Task<ResultatVerificationMiseAJour> VerifierAsync(Version versionLocale, string urlBase = "https://licence.cymedor.com")
    {
        try
        {
            using var gestionnaire = new HttpClientHandler { CheckCertificateRevocationList = false };
            using var client = new HttpClient(gestionnaire);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var reponse = await client.GetStringAsync(urlBase.TrimEnd('/') + "/version.json", cts.Token);
            using var doc = JsonDocument.Parse(reponse);
            if (!doc.RootElement.TryGetProperty("scdcabinet", out var app) || app.ValueKind != JsonValueKind.Object)
                return new ResultatVerificationMiseAJour(false, null, null);

            var versionTexte = app.TryGetProperty("version", out var v) ? v.GetString() : null;
            var url = app.TryGetProperty("url", out var u) ? u.GetString() : null;
            if (versionTexte is null || !Version.TryParse(versionTexte, out var versionServeur))
                return new ResultatVerificationMiseAJour(false, null, null);

            // Example: server "2.1.0" against local 2.0.5 gives true, and the server text is
            // returned exactly as written.
            return new ResultatVerificationMiseAJour(versionServeur > versionLocale, versionTexte, url);
        }
        catch (Exception ex)
        {
            return new ResultatVerificationMiseAJour(false, null, null, ex.Message);
        }
    }

    public static async Task<string> TelechargerAsync(string url, string nomFichier)
    {
        // A random eight-hex-digit suffix keeps names distinct, so "setup.exe" becomes "setup_"
        // plus eight digits plus ".exe".
        var cheminTemp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(nomFichier) + "_" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(nomFichier));
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var octets = await client.GetByteArrayAsync(url);
        await File.WriteAllBytesAsync(cheminTemp, octets);
        return cheminTemp;
    }
}
