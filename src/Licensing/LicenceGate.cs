using LorbeFen.WpfUI;

namespace LorbeFen.Licensing;

/// <summary>
/// Assure qu'une licence valide est en vigueur avant l'entree dans le logiciel.
/// Reconnexion silencieuse si des identifiants sont memorises, sinon fenetre de connexion. A appeler avant d'ouvrir toute fenetre du logiciel.
/// </summary>
public static class LicenceGate
{
    /// <summary>
    /// Blocks the calling thread on the network call. Returns false only when the login dialog is
    /// cancelled or closed without a result.
    /// </summary>
    public static bool Ensure()
    {
        var settingsPC = LicenceSettings.Load();
        var client = new LicenceClient();

        // 1) Reconnexion silencieuse avec les identifiants memorises.
        if (settingsPC.EstRenseigne)
        {
            var resultKpc = client.EssayerConnexionAsync(settingsPC.Email, settingsPC.MotDePasseEnClair, settingsPC.Identifiant).GetAwaiter().GetResult();
            if (resultKpc is not null)
            {
                // With no secondary identifier, the email becomes the display name.
                LicenceSession.Current.Definir(resultKpc, settingsPC.Identifiant.Length > 0 ? settingsPC.Identifiant : settingsPC.Email);
                LicenceSession.Current.DefinirIdentifiants(settingsPC.Email, settingsPC.MotDePasseEnClair, settingsPC.Identifiant);
                return true; // pas de fenetre a fermer : La session courante sert aux options.
            }
        }

        // 2) Sinon : Fenetre de connexion.
        var fenetre = new LicenceLoginWindow(settingsPC.EstRenseigne ? settingsPC.Email : null);
        // Reaching here with stored credentials means the silent attempt returned null, which can
        // also come from a network failure.
        if (settingsPC.EstRenseigne)
            fenetre.AfficherErreurInitiale("Vos identifiants mémorisés ne sont plus valides — reconnectez-vous.");

        if (fenetre.ShowDialog() == true && fenetre.Resultat is not null)
        {
            LicenceSession.Current.Definir(fenetre.Resultat, fenetre.NomAffiche);
            LicenceSession.Current.DefinirIdentifiants(fenetre.EmailUtilise, fenetre.MotDePasseUtilise, fenetre.IdentifiantUtilise);
            return true;
        }

        return false;
    }
}
