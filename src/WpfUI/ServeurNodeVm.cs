using System.Collections.ObjectModel;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

/// <summary>Noeud racine : un serveur SCD déclaré.</summary>
public sealed class ServeurNodeVm
{
    public required ServeurDto Serveur { get; init; }
    /// <summary>
    /// Typed as object so a server can hold mixed child kinds, such as client nodes and proposed
    /// folders.
    /// </summary>
    public ObservableCollection<object> Enfants { get; } = new();
}

/// <summary>Noeud "client" sous un serveur : un client final et ses dossiers.</summary>
public sealed class ClientSousServeurNodeVm
{
    public required string ClientFinalId { get; init; }
    public required string ClientNom { get; init; }
    /// <summary>
    /// Each node carries its parent ids so handlers can reach the server or folder without walking
    /// up the tree.
    /// </summary>
    public required string ServeurId { get; init; }
    public ObservableCollection<DossierNodeVm> Enfants { get; } = new();
}

/// <summary>Noeud : un dossier proposé par un serveur.</summary>
public sealed class DossierProposeNodeVm
{
    public required ScdServeurClient.DossierProposeDto Dossier { get; init; }
    public required string ServeurId { get; init; }
}

/// <summary>Noeud dossier : un dossier SCD appartenant à un serveur.</summary>
public sealed class DossierNodeVm
{
    public required DossierDto Dossier { get; init; }
    public required string ServeurId { get; init; }
    public required string ClientFinalId { get; init; }
    /// <summary>
    /// Filled separately from the folder record, so an empty list does not mean the folder has no
    /// workstations.
    /// </summary>
    public ObservableCollection<PosteNodeVm> Postes { get; } = new();
}

/// <summary>Noeud feuille : un poste du dossier.</summary>
public sealed class PosteNodeVm
{
    public required PosteDto Poste { get; init; }
    public required string DossierId { get; init; }
}
