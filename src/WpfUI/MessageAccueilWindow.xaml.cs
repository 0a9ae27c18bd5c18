using System.Windows;
using System.Windows.Controls;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

/// <summary>
/// Fenêtre de saisie du message d'accueil :
/// lu auprès du serveur au chargement, enregistré auprès du serveur au clic Enregistrer.
/// </summary>
public partial class MessageAccueilWindow : Window
{
    /// <summary>
    /// Same limit feeds TextBox.MaxLength and the counter, so typing stops at 2000 and the counter
    /// never shows more than "2000 / 2000".
    /// </summary>
    private const int MaxCaracteres = 2000;

    private readonly ScdServeurClient _serveur;

    public MessageAccueilWindow(ScdServeurClient serveur)
    {
        InitializeComponent();
        _serveur = serveur;
        TxtMessage.MaxLength = MaxCaracteres;
        // Stays disabled until the server read succeeds, so an empty box can never be saved over
        // the stored message.
        BtnEnregistrer.IsEnabled = false;

        Loaded += async (_, _) =>
        {
            // On read failure the window closes before any text is shown; a null error falls back
            // to a generic label.
            var (ok, erreur, message) = await _serveur.ObtenirMessageAccueilAsync();
            if (!ok)
            {
                MessageBox.Show(this, erreur ?? "Lecture impossible.", "Message d'accueil", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }
            TxtMessage.Text = message;
            BtnEnregistrer.IsEnabled = true;
            TxtMessage.Focus();
        };
    }

    private void OnTexteChange(object sender, TextChangedEventArgs e)
    {
        TxtCompteur.Text = $"{TxtMessage.Text.Length} / {MaxCaracteres}";
    }

    private async void OnEnregistrer(object sender, RoutedEventArgs e)
    {
        // Disabled during the await so Enter or a double click cannot send two saves at once;
        // re-enabled only on failure.
        BtnEnregistrer.IsEnabled = false;
        var (ok, erreur) = await _serveur.DefinirMessageAccueilAsync(TxtMessage.Text);
        if (!ok)
        {
            MessageBox.Show(this, erreur ?? "Enregistrement impossible.", "Message d'accueil", MessageBoxButton.OK, MessageBoxImage.Warning);
            BtnEnregistrer.IsEnabled = true;
            return;
        }
        // Setting DialogResult closes the dialog, so success needs no explicit Close. A Cancel
        // clicked during the save has already closed it, and setting it then would throw.
        if (IsVisible) DialogResult = true;
    }

    private void OnAnnuler(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
