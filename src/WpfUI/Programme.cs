using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using LorbeFen.Data;
using LorbeFen.Licensing;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

/// <summary>
/// Point d'entrée : vérification de mise à jour, porte de licence, puis fenêtre principale.
/// Les appels bloquants (GetAwaiter().GetResult()) ont lieu avant Run, hors du contexte de
/// synchronisation du dispatcher, pour ne pas s'y interbloquer.
/// </summary>
public static class Programme
{
    [STAThread]
    public static void Main()
    {
        // La fenêtre de connexion se ferme avant l'ouverture de la fenêtre principale : l'application
        // ne doit pas s'arrêter entre les deux.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources["ErrorBrush"] = ThemeWpf.ErrorBrush;
        app.Resources["TextGrayBrush"] = ThemeWpf.TextGrayBrush;

        var versionLocale = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        var maj = MiseAJourVerificateur.VerifierAsync(versionLocale).GetAwaiter().GetResult();
        if (maj.DisponibleNouvelleVersion && maj.UrlTelechargement is not null
            && MessageBox.Show($"Une nouvelle version ({maj.VersionServeur}) est disponible. La télécharger maintenant ?",
                "Mise à jour", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            try
            {
                var fichier = MiseAJourVerificateur.TelechargerAsync(maj.UrlTelechargement,
                    Path.GetFileName(new Uri(maj.UrlTelechargement).LocalPath)).GetAwaiter().GetResult();
                Process.Start(new ProcessStartInfo(fichier) { UseShellExecute = true });
                return;
            }
            catch (Exception ex)
            {
                // Best effort : un échec du téléchargement ne bloque pas le lancement.
                MessageBox.Show("Téléchargement de la mise à jour impossible : " + ex.Message,
                    "Mise à jour", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        if (!LicenceGate.Ensure())
            return;

        var settings = ScdServeurSettings.Load();
        var session = LicenceSession.Current;
        var serveur = new ScdServeurClient(settings.UrlBase, session.EmailCompte, session.MotDePasseCompteEnClair, session.IdentifiantUtilise);

        // La fenêtre de connexion a pu devenir MainWindow : c'est la fenêtre principale qui le devient.
        app.MainWindow = new MainWindow(serveur, settings.UrlBase);
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(app.MainWindow);
    }
}
