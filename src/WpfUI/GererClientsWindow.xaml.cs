/*
 * Shows the end clients known to the central server and lets the user rename or delete one, each
 * call going through the ScdServeurClient given to the constructor. The list loads once the window
 * has loaded, and it reloads after each successful rename or delete, so it shows the server's
 * state rather than a local edit. A successful delete sets ClientSupprime, which the caller can
 * read after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

/// <summary>
/// Liste les clients finaux connus du serveur central, et permet d'en
/// renommer ou d'en supprimer - la suppression révoque aussi les bases
/// qui leur sont affectées.
/// </summary>
public partial class GererClientsWindow : Window
{
    private readonly ScdServeurClient _serveur;
    public bool ClientSupprime { get; private set; }

    public GererClientsWindow(ScdServeurClient serveur)
    {
        InitializeComponent();
        _serveur = serveur;
        // The first load runs asynchronously from Loaded, so the constructor itself never waits on
        // the server.
        Loaded += async (_, _) => await ChargerAsync();
    }

    private async Task ChargerAsync()
    {
        var liste = await _serveur.ListerClientsAsync();
        ListeClients.ItemsSource = liste;
    }

    private async void OnRenommer(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its ClientFinalDto in Tag; any other sender is ignored.
        if ((sender as Button)?.Tag is not ClientFinalDto client) return;
        var saisie = new SaisieTexteWindow("Renommer le client", "Nouveau nom (purement indicatif, sans effet ailleurs)", client.Nom)
        {
            Owner = this
        };
        // Cancelling the dialog or confirming an empty name stops here without calling the server.
        if (saisie.ShowDialog() != true || saisie.Valeur.Length == 0) return;
        var (reussi, message) = await _serveur.RenommerClientAsync(client.Id, saisie.Valeur);
        if (!reussi)
        {
            MessageBox.Show(message, "Échec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await ChargerAsync();
    }

    private async void OnSupprimer(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ClientFinalDto client) return;
        if (MessageBox.Show(
            $"Supprimer le client « {client.Nom} » ? Si des bases lui sont affectées, elles seront révoquées AVEC le client (il faudrait les reproposer depuis l'Agent Serveur pour les réaffecter ailleurs - jamais un simple détachement). Action irréversible.",
            "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        var (reussi, message) = await _serveur.RevoquerClientAsync(client.Id);
        if (!reussi)
        {
            MessageBox.Show(message, "Échec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The flag is set only after the server confirms the revocation; a failed call leaves it
        // unchanged.
        ClientSupprime = true;
        await ChargerAsync();
    }

    private void OnFermer(object sender, RoutedEventArgs e) => Close();
}
