using System.Windows;
using System.Windows.Controls;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

/// <summary>
/// Fenêtre WPF native de gestion des serveurs relais (ScdServeur) du serveur de licences.
/// Liste les serveurs enregistrés, permet d'en régénérer la clé API ou de les révoquer.
///
/// La fenêtre reçoit une instance de <see cref="ScdServeurClient"/> fournie par l'appelant
/// plutôt que de gérer l'authentification elle-même.
/// </summary>
public partial class GererServeursWindow : Window
{
    private readonly ScdServeurClient _serveur;
    private readonly string _urlServeurPourActivation;

    /// <summary>True si au moins une révocation a abouti.</summary>
    public bool ChangementEffectue { get; private set; }

    /// <summary>
    /// The caller owns the client and its sign-in, and this window only borrows it. The URL is
    /// passed unchanged to each key regeneration.
    /// </summary>
    public GererServeursWindow(ScdServeurClient serveur, string urlServeurPourActivation)
    {
        InitializeComponent();
        _serveur = serveur;
        _urlServeurPourActivation = urlServeurPourActivation;
        // Loading waits for Loaded, so the list fills after the window is shown. Any exception
        // thrown by the list call is not caught here.
        Loaded += async (_, _) => await ChargerAsync();
    }

    private async Task ChargerAsync()
    {
        ListeServeurs.ItemsSource = await _serveur.ListerServeursAsync();
    }

    private async void OnRegenererCle(object sender, RoutedEventArgs e)
    {
        // The Tag on each row button is bound to its ServeurDto. A click from any other source is
        // ignored.
        if (sender is not Button { Tag: ServeurDto s }) return;

        var confirme = MessageBox.Show(
            $"Générer une nouvelle clé API pour « {s.Nom} » ? Toute clé précédente cessera immédiatement de fonctionner.",
            "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirme != MessageBoxResult.Yes) return;

        // The null argument is passed as given. A success with no key is treated as a failure, so
        // an empty key is never shown.
        var (ok, message, cle) = await _serveur.RegenererCleApiServeurAsync(s.Id, null, _urlServeurPourActivation);
        if (!ok || cle is null)
        {
            MessageBox.Show(message, "Échec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The key is shown only in this box and kept nowhere else, so it is lost once the box
        // closes.
        MessageBox.Show(
            $"Nouvelle clé API :\n\n{cle.CleApi}\n\n(pensez à transmettre cette clé vous-même)",
            "Clé régénérée", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void OnRevoquer(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ServeurDto s }) return;

        var confirme = MessageBox.Show(
            $"Révoquer le serveur « {s.Nom} » et TOUTES ses bases ? Action irréversible.",
            "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirme != MessageBoxResult.Yes) return;

        var (ok, message) = await _serveur.RevoquerServeurAsync(s.Id);
        if (!ok)
        {
            MessageBox.Show(message, "Échec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This is set only after a revocation succeeds, so the caller can tell when to refresh. A
        // regenerated key does not set it.
        ChangementEffectue = true;
        // Reloading drops the revoked server from the list. Regenerating a key leaves the list as
        // it is.
        await ChargerAsync();
    }

    private void OnFermer(object sender, RoutedEventArgs e) => Close();
}
