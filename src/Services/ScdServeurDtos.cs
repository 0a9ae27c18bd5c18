namespace LorbeFen.Services;

/// <summary>Client final déclaré sur le serveur SCD.</summary>
public sealed record ClientFinalDto(string Id, string Nom, DateTime CreatedUtc);

/// <summary>Serveur SCD déclaré, avec sa dernière connexion connue.</summary>
public sealed record ServeurDto(string Id, string Nom, DateTime CreatedUtc, DateTime? DerniereConnexionUtc);

/// <summary>Dossier SCD rattaché à un client final.</summary>
public sealed record DossierDto(string Id, string Nom, DateTime CreatedUtc, bool AnalytiqueActif, string ClientFinalId, string ClientNom, int NombreEcritures = 0);

/// <summary>Journal disponible dans un dossier.</summary>
public sealed record JournalDisponibleDto(string Code, string Intitule, int Type);
