/*
 * Lists the operating workstations known to the central server and offers three actions on each
 * one: regenerate its API key, reset its Admin operator's password, or revoke it. Each PosteDto is
 * wrapped in a PosteAffichageVm so that the list can show a label for the number of attached
 * bases. Every action asks for confirmation first and shows the server's message if the call
 * fails. Only a successful revocation reloads the list and sets ChangementEffectue; the other two
 * actions leave both unchanged.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

/// <summary>
/// Vue d'un poste pour l'écran de gestion, avec le libellé du nombre
/// de bases rattachées.
/// </summary>
public sealed class PosteAffichageVm
{
    public required PosteDto Poste { get; init; }
    /// <summary>
    /// The label is recomputed from DossierIds on every read: 0 gives "aucune base rattachée", 1
    /// gives "1 base rattachée", and 3 gives "3 bases rattachées".
    /// </summary>
    public string NombreBasesTexte => Poste.DossierIds.Count switch
    {
        0 => "aucune base rattachée",
        1 => "1 base rattachée",
        _ => $"{Poste.DossierIds.Count} bases rattachées"
    };
}

/// <summary>
/// Gestion des postes d'exploitation : liste en direct depuis le serveur
/// central, contrôle à chaud (révoquer entièrement, régénérer la clé,
/// réinitialiser le mot de passe admin du poste).
/// </summary>
public partial class GererPostesWindow : Window
{
    private readonly ScdServeurClient _serveur;
    /// <summary>
    /// Kept from construction and passed unchanged to every key regeneration.
    /// </summary>
    private readonly string _urlServeurPourActivation;
    public bool ChangementEffectue { get; private set; }

    public GererPostesWindow(ScdServeurClient serveur, string urlServeurPourActivation)
    {
        InitializeComponent();
        _serveur = serveur;
        _urlServeurPourActivation = urlServeurPourActivation;
        Loaded += async (_, _) => await ChargerAsync();
    }

    private async Task ChargerAsync()
    {
        var postes = await _serveur.ListerPostesAsync();
        // Each load builds a new wrapper list, so rows never carry stale view models from an
        // earlier load.
        ListePostes.ItemsSource = postes
            .Select(p => new PosteAffichageVm { Poste = p })
            .ToList();
    }

    private async void OnRegenererCle(object sender, RoutedEventArgs e)
    {
        // The row's button Tag holds its PosteAffichageVm; any other sender is ignored.
        if ((sender as Button)?.Tag is not PosteAffichageVm vm) return;
        if (MessageBox.Show(
            $"Régénérer la clé API de « {vm.Poste.Libelle} » ? L'ancienne clé cessera immédiatement de fonctionner.",
            "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        var (reussi, message, cleRegeneree) = await _serveur.RegenererCleApiAsync(vm.Poste.Id, null, _urlServeurPourActivation);
        // A call reported as successful but returning no key counts as a failure too, so the
        // message below can safely read CleApi.
        if (!reussi || cleRegeneree is null)
        {
            MessageBox.Show(message, "Échec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The new key is shown only in this dialog, and the window keeps no copy of it.
        MessageBox.Show($"Nouvelle clé API :\n\n{cleRegeneree.CleApi}\n\n(pensez à transmettre cette clé vous-même)", "Clé régénérée", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void OnReinitialiserAdmin(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not PosteAffichageVm vm) return;
        if (MessageBox.Show(
            $"Réinitialiser le mot de passe de l'opérateur « Admin » du poste « {vm.Poste.Libelle} » ?",
            "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        var (reussi, message) = await _serveur.ReinitialiserAdminPosteAsync(vm.Poste.Id);
        if (!reussi)
        {
            MessageBox.Show(message, "Échec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        MessageBox.Show("Mot de passe de l'administrateur du poste réinitialisé.", "Fait", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void OnRevoquer(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not PosteAffichageVm vm) return;
        if (MessageBox.Show(
            $"Révoquer entièrement le poste « {vm.Poste.Libelle} » ? Sa clé API cessera immédiatement de fonctionner, sur toutes les bases où il est rattaché. Action irréversible.",
            "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        var (reussi, message) = await _serveur.RevoquerPosteAsync(vm.Poste.Id);
        if (!reussi)
        {
            MessageBox.Show(message, "Échec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Revocation is the only action this window reports to its caller through this flag.
        ChangementEffectue = true;
        // The list is reloaded so that it reflects the server after the revocation.
        await ChargerAsync();
    }

    private void OnFermer(object sender, RoutedEventArgs e) => Close();
}
