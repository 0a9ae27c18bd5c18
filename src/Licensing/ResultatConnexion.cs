using System.Linq;

namespace LorbeFen.Licensing;

/// <param name="Type">"Compte", "Poste" ou "Utilisateur".</param>
public record ResultatConnexion(
    string CompteId,
    string Type,
    System.DateTime ExpirationUtc,
    System.Collections.Generic.List<OptionAccordee> Options)
{
    public bool APermission(string optionCode)
        => Options.Any(o => o.OptionCode == optionCode);

    /// <summary>
    /// Returns the first match when a code repeats, and null when it is absent. Codes compare
    /// ordinally.
    /// </summary>
    public string? Resoudre(string optionCode)
        => Options.FirstOrDefault(o => o.OptionCode == optionCode)?.Valeur;

    /// <summary>
    /// Vrai si on s'est connecte avec le compte racine de l'entreprise (type "Compte"),
    /// a distinguer d'un poste enregistre ou d'un utilisateur nomme.
    /// </summary>
    public bool EstConnexionRacine => Type == "Compte";
}
