using System;
using System.Collections.Generic;
using System.Linq;

namespace LorbeFen.Licensing;

/// <summary>Session de licence courante : compte connecte et ses options accordees.</summary>
public sealed class LicenceSession
{
    public bool EstConnecte { get; private set; }
    public DateTime ExpirationUtc { get; private set; }
    public string CompteId { get; private set; } = "";
    public string Type { get; private set; } = "Compte";
    public string NomAffiche { get; private set; } = "";
    /// <summary>Identifiants du compte fournis pendant cette session, conserves en memoire seulement.</summary>
    public string EmailCompte { get; private set; } = "";
    public string MotDePasseCompteEnClair { get; private set; } = "";
    public string IdentifiantUtilise { get; private set; } = "";
    /// <summary>Vrai si on est connecte avec le compte racine de l'entreprise (type "Compte") plutôt qu'avec un poste ou un utilisateur.</summary>
    public bool EstConnexionRacine => Type == "Compte";
    private HashSet<string> _options = new();

    /// <summary>
    /// Single process-wide instance; the private constructor prevents any other.
    /// </summary>
    public static LicenceSession Current { get; } = new();

    private LicenceSession()
    {
    }

    /// <summary>
    /// Replaces the whole option set rather than merging, so options from an earlier login do not
    /// survive. Codes are kept with ordinal, case-sensitive comparison.
    /// </summary>
    public void Definir(ResultatConnexion resultat, string nomAffiche)
    {
        EstConnecte = true;
        ExpirationUtc = resultat.ExpirationUtc;
        CompteId = resultat.CompteId;
        Type = resultat.Type;
        NomAffiche = nomAffiche;
        _options = resultat.Options.Select(o => o.OptionCode).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>A appeler en complement de Definir() avec les identifiants du compte utilises pour se connecter (ou restaurer la session) : conserves en memoire seulement, jamais ecrits sur le disque.</summary>
    public void DefinirIdentifiants(string email, string motDePasseEnClair, string identifiant)
    {
        EmailCompte = email;
        MotDePasseCompteEnClair = motDePasseEnClair;
        IdentifiantUtilise = identifiant;
    }

    /// <summary>
    /// False until Definir has run. "ABC" and "abc" are different codes.
    /// </summary>
    public bool APermission(string optionCode) => EstConnecte && _options.Contains(optionCode);
}
