using LorbeFen.Services;
using Microsoft.AspNetCore.Builder;

namespace LorbeFen.Tests;

/// <summary>Chaque tâche des fenêtres, par ScdServeurClient, contre le stand-in du serveur SCD (état neuf à chaque test).</summary>
public sealed class ScdServeurClientTests : IAsyncLifetime
{
    private WebApplication _standIn = null!;
    private ScdServeurClient _serveur = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and Warning level keeps the test output quiet.
        _standIn = ScdServeurStandIn.Construire(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await _standIn.StartAsync();
        // Url() is read after StartAsync, so it carries the port actually bound.
        _serveur = new ScdServeurClient(_standIn.Url(), "compta@cabinet.fr", "secret", "compta@cabinet.fr");
    }

    public async Task DisposeAsync() => await _standIn.DisposeAsync();

    [Fact]
    public async Task Serveurs_ListeNouvelleCleEtRevocationAvecSesDossiers()
    {
        Assert.Equal(new[] { "srv-paris", "srv-lyon" }, (await _serveur.ListerServeursAsync()).Select(s => s.Id));

        var (ok1, _, cle1) = await _serveur.RegenererCleApiServeurAsync("srv-paris", null, "https://scd.exemple");
        var (ok2, _, cle2) = await _serveur.RegenererCleApiServeurAsync("srv-paris", null, "https://scd.exemple");
        Assert.True(ok1 && ok2);
        Assert.False(string.IsNullOrEmpty(cle1!.CleApi));
        // Two regenerations for the same server must yield different keys, so each call issues a
        // new key.
        Assert.NotEqual(cle1.CleApi, cle2!.CleApi);

        // (true, null) is the success shape: the flag is true and there is no message.
        Assert.Equal((true, null), await _serveur.RevoquerServeurAsync("srv-paris"));
        Assert.Equal(new[] { "srv-lyon" }, (await _serveur.ListerServeursAsync()).Select(s => s.Id));
        // A revoked server's dossier lists come back empty rather than throwing.
        Assert.Empty(await _serveur.ListerDossiersAsync("srv-paris"));
        Assert.Empty(await _serveur.ListerDossiersProposesAsync("srv-paris"));
    }

    [Fact]
    public async Task Clients_ListeRenommageNomVideRefuseEtRevocation()
    {
        Assert.Equal(3, (await _serveur.ListerClientsAsync()).Count);

        Assert.Equal((true, null), await _serveur.RenommerClientAsync("cli-durand", "Boulangerie Durand & Fils"));
        Assert.Contains(await _serveur.ListerClientsAsync(), c => c.Id == "cli-durand" && c.Nom == "Boulangerie Durand & Fils");

        // A name of only spaces is refused, and the message mentions "vide".
        var (ok, message) = await _serveur.RenommerClientAsync("cli-durand", "  ");
        Assert.False(ok);
        Assert.Contains("vide", message);

        // La révocation emporte les bases affectées au client, sur chaque serveur.
        Assert.Equal((true, null), await _serveur.RevoquerClientAsync("cli-martin"));
        Assert.DoesNotContain(await _serveur.ListerClientsAsync(), c => c.Id == "cli-martin");
        // Revoking cli-martin drops dos-martin here and dos-martin-lyon on srv-lyon, leaving one
        // dossier per server.
        Assert.Equal(new[] { "dos-durand" }, (await _serveur.ListerDossiersAsync("srv-paris")).Select(d => d.Id));
        Assert.Equal(new[] { "dos-leroy" }, (await _serveur.ListerDossiersAsync("srv-lyon")).Select(d => d.Id));
    }

    [Fact]
    public async Task Postes_ListeNouvelleCleReinitialisationAdminEtRevocation()
    {
        var postes = await _serveur.ListerPostesAsync();
        // DossierIds keeps the seeded order, dos-durand then dos-martin.
        Assert.Equal(new[] { "dos-durand", "dos-martin" }, postes.Single(p => p.Id == "poste-accueil").DossierIds);

        var (ok, _, cle) = await _serveur.RegenererCleApiAsync("poste-accueil", null, "https://scd.exemple");
        Assert.True(ok);
        Assert.False(string.IsNullOrEmpty(cle!.CleApi));
        Assert.Equal((true, null), await _serveur.ReinitialiserAdminPosteAsync("poste-accueil"));

        Assert.Equal((true, null), await _serveur.RevoquerPosteAsync("poste-accueil"));
        Assert.Equal(new[] { "poste-compta" }, (await _serveur.ListerPostesAsync()).Select(p => p.Id));
    }

    [Fact]
    public async Task MessageAccueil_LectureEnregistrementEtTropLongRefuse()
    {
        var (ok, _, message) = await _serveur.ObtenirMessageAccueilAsync();
        Assert.True(ok);
        Assert.StartsWith("Bienvenue", message);

        Assert.Equal((true, null), await _serveur.DefinirMessageAccueilAsync("Fermeture le 24 décembre."));
        // 2001 characters exceeds the limit, and the refusal message quotes 2000.
        var (refuse, erreur) = await _serveur.DefinirMessageAccueilAsync(new string('x', 2001));
        Assert.False(refuse);
        Assert.Contains("2000", erreur);
        // The refused write left the earlier message in place.
        Assert.Equal((true, null, "Fermeture le 24 décembre."), await _serveur.ObtenirMessageAccueilAsync());
    }

    [Fact]
    public async Task JournauxControle_LectureEnregistrementEtRelecture()
    {
        var (ok, _, dto) = await _serveur.ListerJournauxControleAsync("dos-durand");
        Assert.True(ok);
        Assert.True(dto!.JournalSituationDisponible);
        Assert.Equal(new[] { "ACH", "VTE", "BQ1" }, dto.JournauxDisponibles.Select(j => j.Code));
        Assert.Equal(new[] { "ACH" }, dto.JournauxSousControle);

        Assert.Equal((true, null), await _serveur.DefinirJournauxControleAsync("dos-durand", new List<string> { "VTE", "BQ1" }));
        // Setting the list replaces it: ACH, which was under control before, is gone.
        Assert.Equal(new[] { "VTE", "BQ1" }, (await _serveur.ListerJournauxControleAsync("dos-durand")).Item3!.JournauxSousControle);

        // Journal de situation pas encore confirmé : la fenêtre grise l'enregistrement.
        Assert.False((await _serveur.ListerJournauxControleAsync("dos-leroy")).Item3!.JournalSituationDisponible);
    }

    [Fact]
    public async Task EcrituresRejetees_ListeEtLesQuatreActions()
    {
        var (ok, _, rejets) = await _serveur.ListerEcrituresRejeteesAsync("dos-durand");
        Assert.True(ok);
        Assert.Equal(new[] { "ecr-1", "ecr-2", "ecr-3" }, rejets.Select(e => e.Id));
        // LignesJson is raw JSON text, so it is checked by substring.
        Assert.Contains("6011000", rejets[0].LignesJson);

        // Renvoyée : reste listée, avec son statut et le commentaire du cabinet.
        Assert.Equal((true, null), await _serveur.RenvoyerEcritureOperateurAsync("ecr-1", "Compte à corriger"));
        Assert.Equal((true, null), await _serveur.MarquerEcritureTraiteeAsync("ecr-2"));
        Assert.Equal((true, null), await _serveur.RemettreEcritureEnFileAsync("ecr-3"));
        // Item3 is the list. Only the returned entry stays listed, while the treated and requeued
        // ones drop out.
        var restantes = (await _serveur.ListerEcrituresRejeteesAsync("dos-durand")).Item3;
        var renvoyee = Assert.Single(restantes);
        Assert.Equal(("ecr-1", "RenvoyeeOperateur", "Compte à corriger"), (renvoyee.Id, renvoyee.Statut, renvoyee.CommentaireCabinet));

        // After ecr-4 is deleted, dos-martin is expected to have no rejects left.
        Assert.Equal((true, null), await _serveur.SupprimerEcritureRejeteeAsync("ecr-4"));
        Assert.Empty((await _serveur.ListerEcrituresRejeteesAsync("dos-martin")).Item3);
    }

    [Fact]
    public async Task Arbre_DossiersEtPropositionsDUnServeur()
    {
        var dossiers = await _serveur.ListerDossiersAsync("srv-lyon");
        // Each dossier carries its client's id and name, for example dos-martin-lyon with
        // cli-martin, "Garage Martin".
        Assert.Equal(new[] { ("dos-leroy", "cli-leroy", "Pharmacie Leroy"), ("dos-martin-lyon", "cli-martin", "Garage Martin") },
            dossiers.Select(d => (d.Id, d.ClientFinalId, d.ClientNom)));
        Assert.Equal(new[] { "PETIT 2026" }, (await _serveur.ListerDossiersProposesAsync("srv-lyon")).Select(d => d.Nom));
    }

    [Fact]
    public async Task SansIdentifiants_RefuseAvecMessage()
    {
        // Empty credentials make action calls fail with a message mentioning "Identifiants", while
        // list calls throw HttpRequestException.
        var anonyme = new ScdServeurClient(_standIn.Url(), "", "", "");
        var (ok, message) = await anonyme.RevoquerPosteAsync("poste-accueil");
        Assert.False(ok);
        Assert.Contains("Identifiants", message);
        await Assert.ThrowsAsync<HttpRequestException>(() => anonyme.ListerPostesAsync());
        // The refused revocation changed nothing: both postes are still listed.
        Assert.Equal(2, (await _serveur.ListerPostesAsync()).Count);
    }

    [Fact]
    public async Task IdentifiantInconnu_RefuseAvecMessage()
    {
        var (ok, message) = await _serveur.MarquerEcritureTraiteeAsync("ecr-999");
        Assert.False(ok);
        Assert.Contains("ecr-999", message);
        // An unknown dossier gives false, a non-null message and an empty list rather than null.
        var (okListe, messageListe, liste) = await _serveur.ListerEcrituresRejeteesAsync("dos-999");
        Assert.False(okListe);
        Assert.NotNull(messageListe);
        Assert.Empty(liste);
    }

    [Fact]
    public async Task ServeurInjoignable_IndicateurFauxSansExceptionMaisLesListesLevent()
    {
        // Nothing listens on port 1. Action calls report false with a message and a null key,
        // while ListerServeursAsync throws.
        var injoignable = new ScdServeurClient("http://127.0.0.1:1", "compta@cabinet.fr", "secret", "");
        var (ok, message, cle) = await injoignable.RegenererCleApiAsync("poste-accueil", null, "http://127.0.0.1:1");
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(message));
        Assert.Null(cle);
        await Assert.ThrowsAsync<HttpRequestException>(() => injoignable.ListerServeursAsync());
    }
}
