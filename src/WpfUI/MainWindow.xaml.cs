/*
 * Builds the tree shown in the window from several list calls: it fetches all postes once, then,
 * for each server, its folders grouped by client, followed by its proposed folders. Each
 * management dialog is modal, and the tree is rebuilt only when the closed dialog reports a
 * change. The per-folder windows open only when a folder node is selected.
 */
using System.Windows;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

/// <summary>
/// Fenêtre principale : arbre serveurs → clients → dossiers → postes (et dossiers proposés),
/// et accès aux fenêtres de gestion.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ScdServeurClient _serveur;
    private readonly string _urlServeurPourActivation;

    public MainWindow(ScdServeurClient serveur, string urlServeurPourActivation)
    {
        InitializeComponent();
        _serveur = serveur;
        _urlServeurPourActivation = urlServeurPourActivation;
        // ChargerAsync catches its own exceptions, so this async handler cannot surface an
        // unhandled error.
        Loaded += async (_, _) => await ChargerAsync();
    }

    private async Task ChargerAsync()
    {
        try
        {
            // Postes are fetched once and then matched against every folder. For N servers the
            // load makes 2N+2 requests.
            var postes = await _serveur.ListerPostesAsync();
            var racines = new List<ServeurNodeVm>();
            foreach (var s in await _serveur.ListerServeursAsync())
            {
                var noeud = new ServeurNodeVm { Serveur = s };
                // GroupBy keeps the order in which clients first appear. The client's name is
                // taken from the first folder in its group.
                foreach (var client in (await _serveur.ListerDossiersAsync(s.Id)).GroupBy(d => d.ClientFinalId))
                {
                    var noeudClient = new ClientSousServeurNodeVm { ClientFinalId = client.Key, ClientNom = client.First().ClientNom, ServeurId = s.Id };
                    foreach (var d in client)
                    {
                        var noeudDossier = new DossierNodeVm { Dossier = d, ServeurId = s.Id, ClientFinalId = client.Key };
                        // A poste attached to several folders appears under each of them.
                        foreach (var p in postes.Where(p => p.DossierIds.Contains(d.Id)))
                            noeudDossier.Postes.Add(new PosteNodeVm { Poste = p, DossierId = d.Id });
                        noeudClient.Enfants.Add(noeudDossier);
                    }
                    noeud.Enfants.Add(noeudClient);
                }
                // Proposed folders sit directly under the server, after all the client nodes.
                foreach (var propose in await _serveur.ListerDossiersProposesAsync(s.Id))
                    noeud.Enfants.Add(new DossierProposeNodeVm { Dossier = propose, ServeurId = s.Id });
                racines.Add(noeud);
            }
            // The tree is replaced only after every call has succeeded. If any list call throws,
            // the previous tree stays on screen with the error text.
            Arbre.ItemsSource = racines;
            // This hides an error message left over from an earlier failed load.
            TxtMessage.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            TxtMessage.Text = "Chargement impossible depuis le serveur SCD : " + ex.Message;
            TxtMessage.Foreground = ThemeWpf.ErrorBrush;
            TxtMessage.Visibility = Visibility.Visible;
        }
    }

    private async void OnServeurs(object sender, RoutedEventArgs e)
    {
        var fenetre = new GererServeursWindow(_serveur, _urlServeurPourActivation) { Owner = this };
        fenetre.ShowDialog();
        // ShowDialog blocks until the dialog closes, so the flag is read only after every change
        // in it has been made.
        if (fenetre.ChangementEffectue) await ChargerAsync();
    }

    private async void OnClients(object sender, RoutedEventArgs e)
    {
        var fenetre = new GererClientsWindow(_serveur) { Owner = this };
        fenetre.ShowDialog();
        // Only a deletion triggers a reload; renaming a client alone does not rebuild the tree.
        if (fenetre.ClientSupprime) await ChargerAsync();
    }

    private async void OnPostes(object sender, RoutedEventArgs e)
    {
        var fenetre = new GererPostesWindow(_serveur, _urlServeurPourActivation) { Owner = this };
        fenetre.ShowDialog();
        if (fenetre.ChangementEffectue) await ChargerAsync();
    }

    private void OnMessageAccueil(object sender, RoutedEventArgs e)
        => new MessageAccueilWindow(_serveur) { Owner = this }.ShowDialog();

    private void OnControleJournaux(object sender, RoutedEventArgs e)
    {
        if (DossierSelectionne() is { } d)
            new ControleJournauxWindow(_serveur, d.Id, d.Nom) { Owner = this }.ShowDialog();
    }

    private void OnEcrituresRejetees(object sender, RoutedEventArgs e)
    {
        if (DossierSelectionne() is { } d)
            new EcrituresRejeteesWindow(_serveur, d.Id, d.Nom) { Owner = this }.ShowDialog();
    }

    private DossierDto? DossierSelectionne()
    {
        // Server, client, poste and proposed-folder nodes all fall through to the prompt and yield
        // null.
        if (Arbre.SelectedItem is DossierNodeVm noeud) return noeud.Dossier;
        MessageBox.Show(this, "Sélectionnez d'abord un dossier dans l'arbre.", "Dossier", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }
}
