/*
 * Posts the account email, password and optional identifier, with a fixed application code, to the
 * licence server's connection endpoint and reads back a ResultatConnexion. ConnexionAsync yields
 * null on a non-success status but lets network, timeout and parsing exceptions escape.
 * EssayerConnexionAsync turns every such failure into null as well, so a caller only has to test
 * the result against null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace LorbeFen.Licensing;

/// <summary>Client du serveur de licences CymeDor : connexion par identifiant du compte (email + mot de passe).</summary>
public class LicenceClient
{
    private const string ApplicationCode = "SCDCABINET";

    private readonly string _urlBase;
    private readonly HttpClient _http;

    public LicenceClient(string urlBase = "https://licence.cymedor.com")
    {
        // Trailing slashes are trimmed so that appending "/connexion" never produces a double
        // slash.
        _urlBase = urlBase.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<ResultatConnexion?> ConnexionAsync(string email, string motDePasse, string? identifiant = null)
    {
        var reponse = await _http.PostAsJsonAsync(_urlBase + "/connexion",
            new { application = ApplicationCode, email, motDePasse, identifiant });
        if (!reponse.IsSuccessStatusCode)
            return null;
        return await reponse.Content.ReadFromJsonAsync<ResultatConnexion>();
    }

    public async Task<ResultatConnexion?> EssayerConnexionAsync(string email, string motDePasse, string? identifiant = null)
    {
        try
        {
            return await ConnexionAsync(email, motDePasse, identifiant);
        }
        catch
        {
            return null;
        }
    }
}
