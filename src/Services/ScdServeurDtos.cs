namespace LorbeFen.Services;

/// <summary>Client final déclaré sur le serveur SCD.</summary>
public sealed record ClientFinalDto(string Id, string Nom, DateTime CreatedUtc);

/// <summary>Serveur SCD déclaré, avec sa dernière connexion connue.</summary>
public sealed record ServeurDto(string Id, string Nom, DateTime CreatedUtc, DateTime? DerniereConnexionUtc);

/// <summary>Dossier SCD rattaché à un client final.</summary>
public sealed record DossierDto(string Id, string Nom, DateTime CreatedUtc, bool AnalytiqueActif, string ClientFinalId, string ClientNom, int NombreEcritures = 0);

/// <summary>Journal disponible dans un dossier.</summary>
public sealed record JournalDisponibleDto(string Code, string Intitule, int Type);

/// <summary>
/// Ledgers under review are referenced by code strings, while available ones carry full records;
/// JournalSituationDisponible reports whether a status ledger can be chosen.
/// </summary>
public sealed record JournauxControleDto(
    List<string> JournauxSousControle,
    List<JournalDisponibleDto> JournauxDisponibles,
    bool JournalSituationDisponible);

public sealed record JournalSituationDto(string? JournalSituation);

public sealed record PosteDto(
    string Id,
    string Libelle,
    DateTime CreatedUtc,
    DateTime? DerniereConnexionUtc,
    List<string> DossierIds);

/// <summary>
/// Nullable DateTraitement, MotifRejet and CommentaireCabinet may be absent until the firm acts on
/// the entry.
/// </summary>
public sealed record EcritureRejeteeDto(
    string Id,
    string JournalCode,
    string? EC_Piece,
    DateTime Mois,
    DateTime DateSaisie,
    DateTime? DateTraitement,
    string Statut,
    string? MotifRejet,
    string? CommentaireCabinet,
    string? OperateurNom,
    string? LignesJson);
