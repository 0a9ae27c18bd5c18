using System.Windows;

namespace LorbeFen.WpfUI;

/// <summary>
/// Saisie d'un texte court (ex. PIN). Valeur expose dans Valeur apres DialogResult=true.
/// </summary>
public partial class SaisieTexteWindow : Window
{
    /// <summary>
    /// Trimmed on every read, so leading or trailing spaces never reach the caller and a blank
    /// entry yields an empty string.
    /// </summary>
    public string Valeur => TxtValeur.Text.Trim();

    public SaisieTexteWindow(string titre, string libelle, string valeurInitiale = "")
    {
        InitializeComponent();
        Title = titre;
        TxtLabel.Text = libelle;
        TxtValeur.Text = valeurInitiale;
        // Focus waits for Loaded because the box cannot take focus before the window is shown.
        Loaded += (_, _) => TxtValeur.Focus();
    }

    private void OnValider(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnAnnuler(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
