/*
 * Shows a login dialog that checks an email and password through a licence client and, on success,
 * exposes the result and the credentials through read-only properties before closing with a true
 * dialog result. The caller may pre-fill the email and call AfficherErreurInitiale before showing
 * the window modally, then reads the properties afterwards. The remember checkbox decides whether
 * the credentials are saved or any saved ones are cleared. A rejected or failed login keeps the
 * dialog open with the error shown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using LorbeFen.Licensing;

namespace LorbeFen.WpfUI;

/// <summary>
/// Fenêtre de connexion / activation WPF native. Demande email + mot de passe,
/// les valide contre le serveur de licences Cymedor, mémorise les identifiants
/// si la case est cochée.
/// Le mot de passe est conservé en mémoire le temps de la session (<see cref="MotDePasseUtilise"/>).
/// </summary>
public partial class LicenceLoginWindow : Window
{
    public ResultatConnexion? Resultat { get; private set; }
    public string NomAffiche { get; private set; } = "";
    public string EmailUtilise { get; private set; } = "";
    public string MotDePasseUtilise { get; private set; } = "";
    public string IdentifiantUtilise { get; private set; } = "";

    private readonly LicenceClient _client = new();

    public LicenceLoginWindow(string? emailPreRempli = null)
    {
        InitializeComponent();
        LogoImage.Source = ThemeWpf.LogoFull;
        if (!string.IsNullOrEmpty(emailPreRempli))
            EmailBox.Text = emailPreRempli;

        // Focus is set on Loaded because the controls cannot take focus earlier. A pre-filled
        // email sends the cursor straight to the password.
        Loaded += (_, _) =>
        {
            if (EmailBox.Text.Length == 0) EmailBox.Focus();
            else Pwd.Focus();
        };
    }

    public void AfficherErreurInitiale(string message)
    {
        TxtErreur.Text = message;
        TxtErreur.Visibility = Visibility.Visible;
    }

    private async void OnValider(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var motDePasse = Pwd.Password;

        if (email.Length == 0 || motDePasse.Length == 0)
        {
            AfficherErreurInitiale("Saisissez l'email et le mot de passe de votre licence.");
            return;
        }

        // Disabling the button blocks a second submission while the call is awaited. The finally
        // block re-enables it on every path, including early returns and exceptions.
        BtnValider.IsEnabled = false;
        TxtErreur.Visibility = Visibility.Collapsed;
        TxtEnCours.Visibility = Visibility.Visible;

        try
        {
            // The identifier is the email itself, so NomAffiche below always ends up as the email,
            // which the earlier check guarantees is non-empty.
            var identifiant = email;
            var res = await _client.ConnexionAsync(email, motDePasse, identifiant);
            // A null result covers every rejection the server reports, so one combined message is
            // shown.
            if (res is null)
            {
                AfficherErreurInitiale("Email/identifiant ou mot de passe incorrect, licence expirée, ou accès révoqué.");
                return;
            }

            if (ChkMemoriser.IsChecked == true)
            {
                var s = new LicenceSettings();
                s.Definir(email, motDePasse, identifiant);
                s.Save();
            }
            else
            {
                LicenceSettings.Clear();
            }

            Resultat = res;
            NomAffiche = identifiant.Length > 0 ? identifiant : email;
            EmailUtilise = email;
            MotDePasseUtilise = motDePasse;
            IdentifiantUtilise = identifiant;
            // Setting DialogResult closes the modal window; the error branches return without it,
            // so the dialog stays open.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            AfficherErreurInitiale("Connexion au serveur de licence impossible : " + ex.Message);
        }
        finally
        {
            TxtEnCours.Visibility = Visibility.Collapsed;
            BtnValider.IsEnabled = true;
        }
    }

    private void OnQuitter(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnMotDePasseOublie(object sender, RoutedEventArgs e)
    {
        // Escaping keeps characters such as '+' or '&' in the email from breaking the query
        // string.
        var url = "https://licence.cymedor.com/mot-de-passe-oublie.html?application=SCDCABINET&email="
                  + Uri.EscapeDataString(EmailBox.Text);
        // UseShellExecute lets the shell open the address in the default browser. A launch failure
        // is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* le navigateur ne s'ouvre pas : silencieux */ }
    }
}
