// STAND-IN du serveur SCD central : ce n'est pas le vrai serveur. Il sert les seuls appels que fait
// LorbeFen.Services.ScdServeurClient, sur un état en mémoire semé au démarrage depuis donnees.json
// (à côté du programme). Il exige des identifiants de compte mais ne vérifie aucun mot de passe :
// l'authentification n'est pas reconstruite ici.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

ScdServeurStandIn.Construire(args).Run();

public static class ScdServeurStandIn
{
    private static readonly string[] StatutsEnAttente = { "RejeteeSage", "RenvoyeeOperateur" };

    public static WebApplication Construire(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var etat = JsonSerializer.Deserialize<Etat>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "donnees.json")), JsonSerializerOptions.Web)!;

        app.Use(async (contexte, suivant) =>
        {
            if (!IdentifiantsPresents(contexte.Request.Headers.Authorization.ToString()))
            {
                contexte.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await contexte.Response.WriteAsJsonAsync(new { message = "Identifiants du compte manquants : reconnectez-vous." });
                return;
            }
            await suivant();
        });

        // Serveurs relais et leurs dossiers.
        app.MapGet("/api/serveurs", () => { lock (etat) return Results.Json(etat.Serveurs.ToList()); });
        app.MapPost("/api/serveurs/{id}/cle", (string id) =>
            SurElement(etat, () => etat.Serveurs.Find(s => s.Id == id), "Serveur", id, s => Results.Json(new { cleApi = s.CleApi = NouvelleCle() })));
        app.MapDelete("/api/serveurs/{id}", (string id) =>
        {
            lock (etat)
            {
                if (etat.Serveurs.RemoveAll(s => s.Id == id) == 0) return Inconnu("Serveur", id);
                etat.DossiersProposes.RemoveAll(d => d.ServeurId == id);
                etat.RetirerDossiers(d => d.ServeurId == id);
                return Results.NoContent();
            }
        });
        app.MapGet("/api/serveurs/{id}/dossiers", (string id) =>
        {
            lock (etat)
                return Results.Json(etat.Dossiers.Where(d => d.ServeurId == id).Select(d => new
                {
                    d.Id, d.Nom, d.CreatedUtc, d.AnalytiqueActif, d.ClientFinalId,
                    ClientNom = etat.Clients.Find(c => c.Id == d.ClientFinalId)?.Nom ?? "",
                    d.NombreEcritures
                }).ToList());
        });
        app.MapGet("/api/serveurs/{id}/dossiers-proposes", (string id) =>
        {
            lock (etat) return Results.Json(etat.DossiersProposes.Where(d => d.ServeurId == id).ToList());
        });

        // Clients finaux.
        app.MapGet("/api/clients", () => { lock (etat) return Results.Json(etat.Clients.ToList()); });
        app.MapPut("/api/clients/{id}/nom", (string id, CorpsNom corps) =>
        {
            if (string.IsNullOrWhiteSpace(corps.Nom))
                return Results.BadRequest(new { message = "Le nom du client ne peut pas être vide." });
            return SurElement(etat, () => etat.Clients.Find(c => c.Id == id), "Client", id, c => { c.Nom = corps.Nom.Trim(); return Results.NoContent(); });
        });
        app.MapDelete("/api/clients/{id}", (string id) =>
        {
            lock (etat)
            {
                if (etat.Clients.RemoveAll(c => c.Id == id) == 0) return Inconnu("Client", id);
                etat.RetirerDossiers(d => d.ClientFinalId == id);
                return Results.NoContent();
            }
        });

        // Postes.
        app.MapGet("/api/postes", () => { lock (etat) return Results.Json(etat.Postes.ToList()); });
        app.MapPost("/api/postes/{id}/cle", (string id) =>
            SurElement(etat, () => etat.Postes.Find(p => p.Id == id), "Poste", id, p => Results.Json(new { cleApi = p.CleApi = NouvelleCle() })));
        app.MapPost("/api/postes/{id}/reinitialiser-admin", (string id) =>
            SurElement(etat, () => etat.Postes.Find(p => p.Id == id), "Poste", id, p => { p.AdminAReinitialiser = true; return Results.NoContent(); }));
        app.MapDelete("/api/postes/{id}", (string id) =>
        {
            lock (etat) return etat.Postes.RemoveAll(p => p.Id == id) == 0 ? Inconnu("Poste", id) : Results.NoContent();
        });

        // Message d'accueil.
        app.MapGet("/api/message-accueil", () => { lock (etat) return Results.Json(new { message = etat.MessageAccueil }); });
        app.MapPut("/api/message-accueil", (CorpsMessage corps) =>
        {
            if ((corps.Message ?? "").Length > 2000)
                return Results.BadRequest(new { message = "Le message d'accueil ne peut dépasser 2000 caractères." });
            lock (etat) etat.MessageAccueil = corps.Message ?? "";
            return Results.NoContent();
        });

        // Journaux sous contrôle d'un dossier.
        app.MapGet("/api/dossiers/{id}/journaux-controle", (string id) =>
            SurElement(etat, () => etat.Dossiers.Find(d => d.Id == id), "Dossier", id, d => Results.Json(new
            {
                journauxSousControle = d.JournauxSousControle.ToList(),
                d.JournauxDisponibles,
                d.JournalSituationDisponible
            })));
        app.MapPut("/api/dossiers/{id}/journaux-controle", (string id, CorpsCodes corps) =>
            SurElement(etat, () => etat.Dossiers.Find(d => d.Id == id), "Dossier", id, d => { d.JournauxSousControle = corps.Codes ?? new List<string>(); return Results.NoContent(); }));

        // Écritures rejetées : seules celles encore en attente sont listées.
        app.MapGet("/api/dossiers/{id}/ecritures-rejetees", (string id) =>
        {
            lock (etat)
            {
                if (!etat.Dossiers.Exists(d => d.Id == id)) return Inconnu("Dossier", id);
                return Results.Json(etat.Ecritures.Where(e => e.DossierId == id && StatutsEnAttente.Contains(e.Statut)).ToList());
            }
        });
        app.MapPost("/api/ecritures-rejetees/{id}/renvoyer", (string id, CorpsCommentaire corps) =>
            ChangerEcriture(etat, id, e => { e.Statut = "RenvoyeeOperateur"; e.CommentaireCabinet = corps.Commentaire; }));
        app.MapPost("/api/ecritures-rejetees/{id}/traitee", (string id) =>
            ChangerEcriture(etat, id, e => { e.Statut = "Traitee"; e.DateTraitement = DateTime.UtcNow; }));
        app.MapPost("/api/ecritures-rejetees/{id}/remettre-en-file", (string id) =>
            ChangerEcriture(etat, id, e => e.Statut = "EnFile"));
        app.MapDelete("/api/ecritures-rejetees/{id}", (string id) =>
        {
            lock (etat) return etat.Ecritures.RemoveAll(e => e.Id == id) == 0 ? Inconnu("Écriture", id) : Results.NoContent();
        });

        return app;
    }

    private static IResult ChangerEcriture(Etat etat, string id, Action<Ecriture> changement) =>
        SurElement(etat, () => etat.Ecritures.Find(e => e.Id == id), "Écriture", id, e => { changement(e); return Results.NoContent(); });

    /// <summary>Agit, sous le verrou de l'état, sur l'élément trouvé ; 404 avec un message s'il est inconnu.</summary>
    private static IResult SurElement<T>(Etat etat, Func<T?> trouver, string quoi, string id, Func<T, IResult> action) where T : class
    {
        lock (etat) return trouver() is { } element ? action(element) : Inconnu(quoi, id);
    }

    private static IResult Inconnu(string quoi, string id) => Results.NotFound(new { message = $"{quoi} introuvable : {id}." });

    private static string NouvelleCle() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>Vrai si l'en-tête Basic porte un email et un mot de passe non vides (non vérifiés).</summary>
    private static bool IdentifiantsPresents(string entete)
    {
        if (!entete.StartsWith("Basic ", StringComparison.Ordinal)) return false;
        try
        {
            var parties = Encoding.UTF8.GetString(Convert.FromBase64String(entete[6..])).Split(':', 2);
            return parties.Length == 2 && parties[0].Length > 0 && parties[1].Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

internal sealed record CorpsNom(string? Nom);
internal sealed record CorpsMessage(string? Message);
internal sealed record CorpsCodes(List<string>? Codes);
internal sealed record CorpsCommentaire(string? Commentaire);

internal sealed class Etat
{
    public List<Serveur> Serveurs { get; set; } = new();
    public List<Client> Clients { get; set; } = new();
    public List<Dossier> Dossiers { get; set; } = new();
    public List<DossierPropose> DossiersProposes { get; set; } = new();
    public List<Poste> Postes { get; set; } = new();
    public List<Ecriture> Ecritures { get; set; } = new();
    public string MessageAccueil { get; set; } = "";

    /// <summary>Retire les dossiers choisis, leurs écritures rejetées et leurs rattachements aux postes.</summary>
    public void RetirerDossiers(Predicate<Dossier> choix)
    {
        var ids = Dossiers.FindAll(choix).Select(d => d.Id).ToHashSet();
        Dossiers.RemoveAll(choix);
        Ecritures.RemoveAll(e => ids.Contains(e.DossierId));
        Postes.ForEach(p => p.DossierIds.RemoveAll(ids.Contains));
    }
}

internal sealed class Serveur
{
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? DerniereConnexionUtc { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public string? CleApi { get; set; }
}

internal sealed class Client
{
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
}

internal sealed class Dossier
{
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public bool AnalytiqueActif { get; set; }
    public string ClientFinalId { get; set; } = "";
    public string ServeurId { get; set; } = "";
    public int NombreEcritures { get; set; }
    public List<Journal> JournauxDisponibles { get; set; } = new();
    public List<string> JournauxSousControle { get; set; } = new();
    public bool JournalSituationDisponible { get; set; }
}

internal sealed record Journal(string Code, string Intitule, int Type);

internal sealed class DossierPropose
{
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public string ServeurId { get; set; } = "";
}

internal sealed class Poste
{
    public string Id { get; set; } = "";
    public string Libelle { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? DerniereConnexionUtc { get; set; }
    public List<string> DossierIds { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore] public string? CleApi { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public bool AdminAReinitialiser { get; set; }
}

internal sealed class Ecriture
{
    public string Id { get; set; } = "";
    public string DossierId { get; set; } = "";
    public string JournalCode { get; set; } = "";
    public string? EC_Piece { get; set; }
    public DateTime Mois { get; set; }
    public DateTime DateSaisie { get; set; }
    public DateTime? DateTraitement { get; set; }
    public string Statut { get; set; } = "RejeteeSage";
    public string? MotifRejet { get; set; }
    public string? CommentaireCabinet { get; set; }
    public string? OperateurNom { get; set; }
    public string? LignesJson { get; set; }
}
