/*
 * Wraps the central SCD server's REST API in typed calls that share one HttpClient, whose Basic
 * credentials and X-Identifiant header are set once in the constructor and sent with every
 * request. Calls take one of three paths. ListerAsync reads a plain list and lets any exception
 * through. AppelerAsync sends a request and returns a success flag, an error message and an
 * optional body. ExecuterAsync goes through AppelerAsync and drops the body. On a refused request,
 * LireMessageErreurAsync pulls the server's JSON "message" text, or falls back to a generic text
 * carrying the status code.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LorbeFen.Services;

/// <summary>
/// Client JSON du serveur SCD central : serveurs relais, clients finaux, postes, message d'accueil,
/// journaux sous contrôle et écritures rejetées. Chaque requête porte les identifiants du compte
/// de la session de licence (email et mot de passe en Basic, identifiant dans X-Identifiant).
/// Les membres qui rendent un indicateur de succès ne lèvent jamais d'exception ; les listes
/// simples laissent passer les erreurs réseau ou serveur.
/// </summary>
public sealed class ScdServeurClient
{
    /// <summary>Dossier proposé par un serveur et encore affecté à aucun client final.</summary>
    public sealed record DossierProposeDto(string Id, string Nom, DateTime CreatedUtc);

    /// <summary>Nouvelle clé API rendue par une régénération.</summary>
    public sealed record CleApiRegenereeDto(string CleApi);

    private sealed record MessageAccueilDto(string? Message);

    private readonly string _urlBase;
    private readonly HttpClient _http;

    public ScdServeurClient(string urlBase, string email, string motDePasse, string identifiant)
    {
        _urlBase = urlBase.TrimEnd('/');
        // A request that runs past 15 seconds is cancelled with an exception. AppelerAsync turns
        // that into a failed result, while the list methods let it propagate to the caller.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The credential is the UTF-8 text "email:motDePasse" in Base64. For example, email "a@b"
        // with password "x" gives "a@b:x", which encodes to "YUBiOng=".
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + motDePasse)));
        _http.DefaultRequestHeaders.Add("X-Identifiant", identifiant);
    }

    // Serveurs relais.
    public Task<List<ServeurDto>> ListerServeursAsync() => ListerAsync<ServeurDto>("/api/serveurs");

    /// <summary>
    /// The body is serialized in camelCase, with a null emailDestinataire sent as JSON null. The
    /// new key comes back only if the server answers with a body; on 204 the third element is null.
    /// </summary>
    public Task<(bool, string?, CleApiRegenereeDto?)> RegenererCleApiServeurAsync(string serveurId, string? emailDestinataire, string urlServeurPourActivation)
        => AppelerAsync<CleApiRegenereeDto>(HttpMethod.Post, $"/api/serveurs/{Uri.EscapeDataString(serveurId)}/cle",
            new { emailDestinataire, urlServeurPourActivation });

    /// <summary>
    /// The DELETE carries no body because corps stays null.
    /// </summary>
    public Task<(bool, string?)> RevoquerServeurAsync(string serveurId)
        => ExecuterAsync(HttpMethod.Delete, $"/api/serveurs/{Uri.EscapeDataString(serveurId)}");

    /// <summary>
    /// Unlike the flag-returning calls, a refused or unreachable request throws here.
    /// </summary>
    public Task<List<DossierDto>> ListerDossiersAsync(string serveurId)
        => ListerAsync<DossierDto>($"/api/serveurs/{Uri.EscapeDataString(serveurId)}/dossiers");

    public Task<List<DossierProposeDto>> ListerDossiersProposesAsync(string serveurId)
        => ListerAsync<DossierProposeDto>($"/api/serveurs/{Uri.EscapeDataString(serveurId)}/dossiers-proposes");

    // Clients finaux.
    public Task<List<ClientFinalDto>> ListerClientsAsync() => ListerAsync<ClientFinalDto>("/api/clients");

    /// <summary>
    /// The new name is sent as {"nom": ...}.
    /// </summary>
    public Task<(bool, string?)> RenommerClientAsync(string clientId, string nom)
        => ExecuterAsync(HttpMethod.Put, $"/api/clients/{Uri.EscapeDataString(clientId)}/nom", new { nom });

    public Task<(bool, string?)> RevoquerClientAsync(string clientId)
        => ExecuterAsync(HttpMethod.Delete, $"/api/clients/{Uri.EscapeDataString(clientId)}");

    // Postes.
    public Task<List<PosteDto>> ListerPostesAsync() => ListerAsync<PosteDto>("/api/postes");

    public Task<(bool, string?, CleApiRegenereeDto?)> RegenererCleApiAsync(string posteId, string? emailDestinataire, string urlServeurPourActivation)
        => AppelerAsync<CleApiRegenereeDto>(HttpMethod.Post, $"/api/postes/{Uri.EscapeDataString(posteId)}/cle",
            new { emailDestinataire, urlServeurPourActivation });

    /// <summary>
    /// The POST is sent with no content at all, not even an empty JSON object.
    /// </summary>
    public Task<(bool, string?)> ReinitialiserAdminPosteAsync(string posteId)
        => ExecuterAsync(HttpMethod.Post, $"/api/postes/{Uri.EscapeDataString(posteId)}/reinitialiser-admin");

    public Task<(bool, string?)> RevoquerPosteAsync(string posteId)
        => ExecuterAsync(HttpMethod.Delete, $"/api/postes/{Uri.EscapeDataString(posteId)}");

    // Message d'accueil.
    public async Task<(bool, string?, string?)> ObtenirMessageAccueilAsync()
    {
        // The DTO is null both on failure and on 204, so the returned text is null in both cases;
        // succes tells the two apart.
        var (succes, message, dto) = await AppelerAsync<MessageAccueilDto>(HttpMethod.Get, "/api/message-accueil");
        return (succes, message, dto?.Message);
    }

    /// <summary>
    /// The anonymous property is named message so that the JSON key matches the one the GET
    /// returns.
    /// </summary>
    public Task<(bool, string?)> DefinirMessageAccueilAsync(string texte)
        => ExecuterAsync(HttpMethod.Put, "/api/message-accueil", new { message = texte });

    // Journaux sous contrôle d'un dossier.
    public Task<(bool, string?, JournauxControleDto?)> ListerJournauxControleAsync(string dossierId)
        => AppelerAsync<JournauxControleDto>(HttpMethod.Get, $"/api/dossiers/{Uri.EscapeDataString(dossierId)}/journaux-controle");

    /// <summary>
    /// The whole code list is sent in one request as {"codes":[...]}.
    /// </summary>
    public Task<(bool, string?)> DefinirJournauxControleAsync(string dossierId, List<string> codes)
        => ExecuterAsync(HttpMethod.Put, $"/api/dossiers/{Uri.EscapeDataString(dossierId)}/journaux-controle", new { codes });

    // Écritures rejetées par le logiciel comptable.
    public async Task<(bool, string?, List<EcritureRejeteeDto>)> ListerEcrituresRejeteesAsync(string dossierId)
    {
        var (succes, message, liste) = await AppelerAsync<List<EcritureRejeteeDto>>(HttpMethod.Get,
            $"/api/dossiers/{Uri.EscapeDataString(dossierId)}/ecritures-rejetees");
        // Failure and 204 both yield an empty list, so callers can enumerate without a null check
        // and must rely on succes to detect an error.
        return (succes, message, liste ?? new List<EcritureRejeteeDto>());
    }

    /// <summary>
    /// A null commentaire is still sent, as {"commentaire":null}.
    /// </summary>
    public Task<(bool, string?)> RenvoyerEcritureOperateurAsync(string ecritureId, string? commentaire)
        => ExecuterAsync(HttpMethod.Post, $"/api/ecritures-rejetees/{Uri.EscapeDataString(ecritureId)}/renvoyer", new { commentaire });

    public Task<(bool, string?)> MarquerEcritureTraiteeAsync(string ecritureId)
        => ExecuterAsync(HttpMethod.Post, $"/api/ecritures-rejetees/{Uri.EscapeDataString(ecritureId)}/traitee");

    public Task<(bool, string?)> RemettreEcritureEnFileAsync(string ecritureId)
        => ExecuterAsync(HttpMethod.Post, $"/api/ecritures-rejetees/{Uri.EscapeDataString(ecritureId)}/remettre-en-file");

    public Task<(bool, string?)> SupprimerEcritureRejeteeAsync(string ecritureId)
        => ExecuterAsync(HttpMethod.Delete, $"/api/ecritures-rejetees/{Uri.EscapeDataString(ecritureId)}");

    /// <summary>
    /// GetFromJsonAsync throws on a non-2xx status or a malformed body. A literal JSON null body
    /// becomes an empty list.
    /// </summary>
    private async Task<List<T>> ListerAsync<T>(string chemin)
        => await _http.GetFromJsonAsync<List<T>>(_urlBase + chemin) ?? new List<T>();

    private async Task<(bool, string?)> ExecuterAsync(HttpMethod methode, string chemin, object? corps = null)
    {
        // JsonElement accepts any JSON shape, which is why it is used here: the payload is
        // discarded anyway.
        var (succes, message, _) = await AppelerAsync<JsonElement>(methode, chemin, corps);
        return (succes, message);
    }

    /// <summary>Succès : la réponse lue (rien sur 204). Refus : le message du serveur. Échec réseau : le message de l'exception.</summary>
    private async Task<(bool, string?, T?)> AppelerAsync<T>(HttpMethod methode, string chemin, object? corps = null)
    {
        // The try covers sending, reading the error text and deserializing, so each of those
        // failures ends in the catch below.
        try
        {
            using var requete = new HttpRequestMessage(methode, _urlBase + chemin);
            // Without a body no Content is set, so GET and DELETE requests go out with no payload.
            if (corps is not null)
                requete.Content = JsonContent.Create(corps);
            using var reponse = await _http.SendAsync(requete);
            // The status is checked before the 204 test, so only successful responses reach the
            // body-reading steps.
            if (!reponse.IsSuccessStatusCode)
                return (false, await LireMessageErreurAsync(reponse), default);
            // A 204 has no JSON to read, and attempting the read would throw.
            if (reponse.StatusCode == HttpStatusCode.NoContent)
                return (true, null, default);
            return (true, null, await reponse.Content.ReadFromJsonAsync<T>());
        }
        catch (Exception ex)
        {
            // This also catches timeouts and JSON errors raised while reading a successful
            // response, and returns their text as the message.
            return (false, ex.Message, default);
        }
    }

    private static async Task<string> LireMessageErreurAsync(HttpResponseMessage reponse)
    {
        // The fallback text carries the numeric status and the reason phrase. For example, a 404
        // gives "(404 Not Found)".
        var defaut = $"Le serveur SCD a refusé la demande ({(int)reponse.StatusCode} {reponse.ReasonPhrase}).";
        try
        {
            // An empty body or an HTML error page is not valid JSON, so Parse throws JsonException
            // and the fallback text is used.
            using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync());
            // The message is used only when it is a JSON string. {"message": 5} and {"message":
            // null} both give the fallback. If the root is not an object, for example [1],
            // TryGetProperty throws InvalidOperationException, which is not caught here;
            // AppelerAsync catches it and returns that exception's text instead.
            return doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? defaut
                : defaut;
        }
        catch (JsonException)
        {
            return defaut;
        }
    }
}
