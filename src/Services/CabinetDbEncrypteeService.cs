using System;
using System.Collections.Generic;

namespace LorbeFen.Services;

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
