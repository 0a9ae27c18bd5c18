/*
 * Checks the licensing and update logic that startup and sign-in depend on. HTTP behaviour is
 * tested against a small in-process server (ServeurLocal), and unreachable hosts are simulated
 * with port 1 on loopback. File persistence is tested with XDG_CONFIG_HOME pointed at a fresh
 * temporary folder, which is restored after each test.
 */
using System.Text.Json;
using LorbeFen.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LorbeFen.Tests;

/// <summary>Les règles non WPF sur lesquelles reposent le démarrage et la connexion.</summary>
public sealed class LicensingTests
{
    [Fact]
    public async Task LicenceClient_RefusDuServeur_RendNullApresAvoirPosteApplicationEmailEtIdentifiant()
    {
        // The endpoint stores the posted JSON here, so the test can inspect it after the call
        // returns.
        JsonElement? poste = null;
        await using var serveur = await ServeurLocal.DemarrerAsync(app => app.MapPost("/connexion", async (HttpRequest requete) =>
        {
            poste = await JsonSerializer.DeserializeAsync<JsonElement>(requete.Body);
            // A 401 answer must produce null, not an exception.
            return Results.Unauthorized();
        }));

        var resultat = await new LicenceClient(serveur.Url()).ConnexionAsync("compta@cabinet.fr", "faux", "poste-accueil");

        Assert.Null(resultat);
        Assert.Equal("SCDCABINET", poste!.Value.GetProperty("application").GetString());
        Assert.Equal("compta@cabinet.fr", poste.Value.GetProperty("email").GetString());
        Assert.Equal("poste-accueil", poste.Value.GetProperty("identifiant").GetString());
    }

    [Fact]
    public async Task LicenceClient_HoteInjoignable_EssayerRendNullMaisConnexionLeve()
    {
        // Nothing listens on loopback port 1, so the connection is refused at once.
        var client = new LicenceClient("http://127.0.0.1:1");
        Assert.Null(await client.EssayerConnexionAsync("compta@cabinet.fr", "secret"));
        // La fenêtre de connexion appelle ConnexionAsync pour distinguer une panne réseau d'un refus.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ConnexionAsync("compta@cabinet.fr", "secret"));
    }

    [Fact]
    public void LicenceSession_Definir_OptionsEtConnexionRacine()
    {
        // Current is shared, so each Definir call overwrites the state left by the previous one.
        var session = LicenceSession.Current;
        session.Definir(new ResultatConnexion("C1", "Poste", DateTime.UtcNow.AddDays(30),
            new List<OptionAccordee> { new("SCD_ADMIN", "1") }), "Accueil");
        // Only the option granted with value "1" is reported as a permission.
        Assert.True(session.APermission("SCD_ADMIN"));
        Assert.False(session.APermission("SCD_AUTRE"));
        Assert.False(session.EstConnexionRacine);

        session.Definir(new ResultatConnexion("C1", "Compte", DateTime.UtcNow.AddDays(30), new List<OptionAccordee>()), "compta@cabinet.fr");
        Assert.True(session.EstConnexionRacine);
        // The second Definir replaces the options, so the earlier SCD_ADMIN grant is gone.
        Assert.False(session.APermission("SCD_ADMIN"));
    }

    [Fact]
    public async Task MiseAJour_ComparaisonDeVersionsErreursEtTelechargement()
    {
        // The endpoint reads this variable on each request, so every step below changes the
        // server's answer without restarting it.
        var versionJson = "";
        await using var serveur = await ServeurLocal.DemarrerAsync(app =>
        {
            app.MapGet("/version.json", () => Results.Text(versionJson, "application/json"));
            app.MapGet("/setup.exe", () => Results.Bytes(new byte[] { 1, 2, 3, 4 }));
        });
        var locale = new Version(1, 2, 0);

        // "1.10.0" is newer than local 1.2.0 only under numeric comparison, since as strings
        // "1.10.0" would sort before "1.2.0". The $$ raw string keeps single braces literal and
        // interpolates only {{...}}.
        versionJson = $$"""{ "scdcabinet": { "version": "1.10.0", "url": "{{serveur.Url()}}/setup.exe" } }""";
        var nouvelle = await MiseAJourVerificateur.VerifierAsync(locale, serveur.Url());
        Assert.Equal((true, "1.10.0", serveur.Url() + "/setup.exe", null),
            (nouvelle.DisponibleNouvelleVersion, nouvelle.VersionServeur, nouvelle.UrlTelechargement, nouvelle.Erreur));

        // A version equal to the local one is not offered. The url "x" is never used.
        versionJson = """{ "scdcabinet": { "version": "1.2.0", "url": "x" } }""";
        Assert.False((await MiseAJourVerificateur.VerifierAsync(locale, serveur.Url())).DisponibleNouvelleVersion);

        versionJson = """{ "scdcabinet": { "version": "pas une version" } }""";
        // An unreadable version is not reported as an error: the whole result equals a record
        // built from false and two nulls.
        Assert.Equal(new ResultatVerificationMiseAJour(false, null, null), await MiseAJourVerificateur.VerifierAsync(locale, serveur.Url()));

        versionJson = "{ tronqué";
        // Truncated JSON yields an error text rather than an exception.
        Assert.NotNull((await MiseAJourVerificateur.VerifierAsync(locale, serveur.Url())).Erreur);

        var injoignable = await MiseAJourVerificateur.VerifierAsync(locale, "http://127.0.0.1:1");
        Assert.False(injoignable.DisponibleNouvelleVersion);
        Assert.NotNull(injoignable.Erreur);

        // The download reuses the URL from the first check. The file is deleted in finally so that
        // a failed assertion leaves nothing behind.
        var fichier = await MiseAJourVerificateur.TelechargerAsync(nouvelle.UrlTelechargement!, "setup.exe");
        try
        {
            Assert.EndsWith(".exe", fichier);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, await File.ReadAllBytesAsync(fichier));
        }
        finally { File.Delete(fichier); }
    }
}

/// <summary>Fichiers du poste, écrits dans un dossier de configuration temporaire (XDG_CONFIG_HOME).</summary>
public sealed class FichiersDuPosteTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _dossier = Directory.CreateTempSubdirectory("lorbefen-").FullName;
    /// <summary>
    /// The previous value is kept so that Dispose can restore it for the rest of the process.
    /// </summary>
    private readonly string? _ancien = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public FichiersDuPosteTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dossier);

    /// <summary>
    /// The variable is restored before the folder is deleted recursively.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _ancien);
        Directory.Delete(_dossier, true);
    }

    [Fact]
    public void MachineTokenStore_RendLeMemeJetonDeuxFois()
    {
        var jeton = MachineTokenStore.ObtenirOuCreer();
        Assert.Equal(32, jeton.Length);
        // The second call reads the same file back rather than generating a new 32-character
        // token.
        Assert.Equal(jeton, MachineTokenStore.ObtenirOuCreer());
        Assert.True(File.Exists(Path.Combine(_dossier, "LorbeFen", "machine_token.txt")));
    }

    [Fact]
    public void LicenceSettings_EnregistreRelitPuisEfface()
    {
        // In a fresh folder no settings file exists, so the loaded settings are not filled in.
        Assert.False(LicenceSettings.Load().EstRenseigne);
        // DPAPI n'existe que sous Windows : le mot de passe protégé est posé directement.
        new LicenceSettings { Email = "compta@cabinet.fr", ProtectedPassword = "AQID", Identifiant = "poste-accueil" }.Save();

        var relu = LicenceSettings.Load();
        Assert.True(relu.EstRenseigne);
        Assert.Equal(("compta@cabinet.fr", "AQID", "poste-accueil"), (relu.Email, relu.ProtectedPassword, relu.Identifiant));

        LicenceSettings.Clear();
        // After Clear, Load finds nothing and reports the settings as not filled in again.
        Assert.False(LicenceSettings.Load().EstRenseigne);
    }
}
