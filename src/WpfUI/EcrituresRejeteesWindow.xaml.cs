/*
 * Lists a dossier's rejected entries from the server, shows the detail of a single selected entry,
 * and applies batch actions to the current multi-selection. The available actions are sending back
 * to the emitter with a comment, marking as processed, requeueing and deleting. Each action runs
 * once per selected row through ExecuterLotAsync, posts one summary message, then reloads the list
 * from the server. Selection changes drive button state, button labels and the detail panel. A
 * right-click first adjusts the selection so the context menu acts on the row under the pointer.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

public partial class EcrituresRejeteesWindow : Window
{
    /// <summary>
    /// Wraps the server record so grid columns bind to flat properties; StatutAffiche shows
    /// "Renvoyée à l'émetteur" only for the status "RenvoyeeOperateur" and "Rejetée par Sage" for
    /// any other value.
    /// </summary>
    private sealed record Ligne(EcritureRejeteeDto Dto)
    {
        public string Id => Dto.Id;
        public string EC_Piece => Dto.EC_Piece;
        public string JournalCode => Dto.JournalCode;
        public DateTime Mois => Dto.Mois;
        public DateTime DateSaisie => Dto.DateSaisie;
        public string OperateurNom => Dto.OperateurNom;
        public string MotifRejet => Dto.MotifRejet;
        public string StatutAffiche => Dto.Statut == "RenvoyeeOperateur" ? "Renvoyée à l'émetteur" : "Rejetée par Sage";
    }

    private readonly ScdServeurClient _serveur;
    private readonly string _dossierId;
    private readonly string _dossierNom;

    public EcrituresRejeteesWindow(ScdServeurClient serveur, string dossierId, string dossierNom)
    {
        InitializeComponent();
        _serveur = serveur;
        _dossierId = dossierId;
        _dossierNom = dossierNom;
        TxtEntete.Text = $"Écritures rejetées — {dossierNom}";
        Loaded += async (_, _) => await RafraichirAsync();
    }

    private async Task RafraichirAsync()
    {
        var (succes, message, rejets) = await _serveur.ListerEcrituresRejeteesAsync(_dossierId);
        if (!succes)
        {
            Message(message ?? "Impossible de charger les écritures rejetées.", true);
            return;
        }

        // New row objects replace the old ones, so the previous selection is lost and the detail
        // panel is cleared below.
        GrilleRejets.ItemsSource = rejets.Select(e => new Ligne(e)).ToList();
        // A non-empty list leaves the current message alone, which is why the summary written by
        // ExecuterLotAsync stays visible after the reload.
        if (rejets.Count == 0) Message("Aucune écriture rejetée pour cette base.");
        AfficherDetail(null);
    }

    /// <summary>
    /// Takes a snapshot of the selected rows, so later selection changes do not alter a list
    /// already passed to a batch.
    /// </summary>
    private List<Ligne> SelectionMultiple =>
        GrilleRejets.SelectedItems.Cast<Ligne>().ToList();

    private void OnSelectionChange(object sender, SelectionChangedEventArgs e)
    {
        var sel = SelectionMultiple;
        bool actif = sel.Count > 0;
        BtnRenvoyer.IsEnabled = actif;
        BtnTraitee.IsEnabled = actif;
        BtnRemettre.IsEnabled = actif;
        BtnSupprimer.IsEnabled = actif;

        // For example, with three rows selected the delete button reads "Supprimer (3)"; a single
        // selection adds no suffix.
        string suffix = sel.Count > 1 ? $" ({sel.Count})" : "";
        BtnRenvoyer.Content = "Retour vers Émetteur…" + suffix;
        BtnTraitee.Content = "Traitée dans Sage" + suffix;
        BtnRemettre.Content = "Remettre en file" + suffix;
        BtnSupprimer.Content = "Supprimer" + suffix;

        // Full detail is shown only for exactly one row; for several rows the panel shows only the
        // count.
        AfficherDetail(sel.Count == 1 ? sel[0] : null, sel.Count);
    }

    /// Un clic droit sur une ligne non sélectionnée la sélectionne (en remplaçant une
    /// éventuelle multi-sélection) avant que le menu contextuel n'agisse sur la sélection.
    private void OnGrillePreviewRightClick(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource = l'élément réellement touché par le clic (souvent un TextBlock
        // interne ou une cellule). On remonte les ancêtres visuels jusqu'à la DataGridRow.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        // Stops at null when the click is outside any row, such as on a header or in empty space,
        // and in that case the selection is left untouched.
        while (source is not null && source is not DataGridRow)
            source = VisualTreeHelper.GetParent(source);

        if (source is not DataGridRow ligneCible) return;

        // A right-click on a row that is already selected keeps the whole multi-selection, so the
        // menu acts on all selected rows.
        if (!ligneCible.IsSelected)
        {
            GrilleRejets.SelectedItems.Clear();
            ligneCible.IsSelected = true;
        }
    }

    private void AfficherDetail(Ligne? l, int nbSelection = 0)
    {
        if (l is null)
        {
            // With the default count of 0, as when called from RafraichirAsync, the text is simply
            // cleared.
            TxtMotif.Text = nbSelection > 1
                ? $"{nbSelection} écritures sélectionnées — l'action s'appliquera à toutes."
                : "";
            TxtCommentaire.Visibility = Visibility.Collapsed;
            TxtLignes.Text = "";
            return;
        }
        TxtMotif.Text = $"Motif Sage : {l.MotifRejet ?? "(non précisé)"}";
        if (!string.IsNullOrWhiteSpace(l.Dto.CommentaireCabinet))
        {
            TxtCommentaire.Text = $"Commentaire déjà envoyé à l'opérateur : {l.Dto.CommentaireCabinet}";
            TxtCommentaire.Visibility = Visibility.Visible;
        }
        else
        {
            TxtCommentaire.Visibility = Visibility.Collapsed;
        }
        TxtLignes.Text = DecrireLignes(l.Dto.LignesJson);
    }

    /// <summary>
    /// Expects a JSON array of line objects and builds a fixed-width table: "-14" left-aligns and
    /// pads to 14 characters, and "14" right-aligns. A Sens of 0, or a missing Sens, fills the
    /// debit column, a Sens of 1 fills the credit column, and any other value leaves both columns
    /// blank. An amount of 1234.5 is shown with two decimals using the current culture's N2 format.
    /// Invalid JSON, a root that is not an array, or a Sens or Montant of the wrong kind falls into
    /// the catch block, which returns the raw text.
    /// </summary>
    private static string DecrireLignes(string lignesJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(lignesJson);
            var sb = new StringBuilder();
            sb.AppendLine($"{"Compte",-14}{"Tiers",-14}{"Date",-12}{"Débit",14}{"Crédit",14}   Intitulé");
            foreach (var l in doc.RootElement.EnumerateArray())
            {
                var compte = Champ(l, "CompteG");
                var tiers = Champ(l, "Tiers");
                var sens = l.TryGetProperty("Sens", out var s) ? s.GetInt32() : 0;
                var montant = l.TryGetProperty("Montant", out var m) ? m.GetDecimal() : 0m;
                // The date is shown only if the value parses as a DateTime; otherwise the column
                // is left blank.
                var date = l.TryGetProperty("Date", out var d) && d.TryGetDateTime(out var dt) ? dt.ToString("dd/MM/yyyy") : "";
                var intitule = Champ(l, "Intitule");
                var debit = sens == 0 ? montant.ToString("N2") : "";
                var credit = sens == 1 ? montant.ToString("N2") : "";
                sb.AppendLine($"{compte,-14}{tiers,-14}{date,-12}{debit,14}{credit,14}   {intitule}");
            }
            return sb.ToString();
        }
        catch
        {
            return lignesJson;
        }
    }

    private static string Champ(JsonElement e, string nom)
    {
        // A missing property or a non-string value, such as a numeric account, yields an empty
        // string.
        return e.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    private void Message(string? texte, bool erreur = false)
    {
        TxtMessage.Text = texte;
        TxtMessage.Foreground = erreur
            ? (Brush)FindResource("ErrorBrush")
            : (Brush)FindResource("TextGrayBrush");
        TxtMessage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds the phrase used in the dialogs: the piece number for one row, otherwise the count of
    /// selected rows.
    /// </summary>
    private static string Cible(IReadOnlyList<Ligne> sel) =>
        sel.Count == 1 ? $"la pièce {sel[0].EC_Piece}" : $"les {sel.Count} écritures sélectionnées";

    /// Lance l'action sur chaque ligne de la sélection, compte les résultats et
    /// rafraîchit la liste. Les échecs individuels sont cumulés en un seul message
    /// (pas un pop-up par ligne) avec le 1er motif remonté par le serveur.
    private async Task ExecuterLotAsync(IReadOnlyList<Ligne> lignes,
        Func<Ligne, Task<(bool Succes, string? Message)>> action,
        string verbeSucces)
    {
        // Runs the actions one after another. A failure does not stop the remaining rows, and only
        // the first non-null server message is kept. For example, with five rows and two failures
        // the message reads "3 écriture(s) …, 2 en échec : <first message>". The list is reloaded
        // whether or not any action failed.
        var reussites = 0;
        string? premiereErreur = null;
        foreach (var l in lignes)
        {
            var (succes, message) = await action(l);
            if (succes) reussites++;
            else premiereErreur ??= message;
        }
        var echecs = lignes.Count - reussites;
        if (echecs == 0)
            Message($"{reussites} écriture(s) {verbeSucces}.");
        else
            Message($"{reussites} écriture(s) {verbeSucces}, {echecs} en échec : {premiereErreur ?? "erreur inconnue"}", erreur: true);
        await RafraichirAsync();
    }

    private async void OnRenvoyer(object sender, RoutedEventArgs e)
    {
        var sel = SelectionMultiple;
        if (sel.Count == 0) return;
        var saisie = new SaisieTexteWindow(
            "Retour vers Émetteur",
            $"Commentaire pour l'émetteur ({Cible(sel)}) — ce qui doit être corrigé :", "") { Owner = this };
        if (saisie.ShowDialog() != true) return;

        // An empty entry is sent as a null comment instead of an empty string.
        var commentaire = saisie.Valeur.Length > 0 ? saisie.Valeur : null;
        await ExecuterLotAsync(sel, l => _serveur.RenvoyerEcritureOperateurAsync(l.Id, commentaire),
            verbeSucces: "renvoyée(s) à l'émetteur");
    }

    private async void OnSupprimer(object sender, RoutedEventArgs e)
    {
        var sel = SelectionMultiple;
        if (sel.Count == 0) return;

        // Deletion goes ahead only on an explicit Yes; No or closing the dialog leaves everything
        // as it was.
        var confirmation = MessageBox.Show(
            $"Supprimer définitivement {Cible(sel)} ?\n\nIrréversible - à réserver à une ligne réellement inutile (doublon, test, saisie abandonnée).",
            "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes) return;

        await ExecuterLotAsync(sel, l => _serveur.SupprimerEcritureRejeteeAsync(l.Id),
            verbeSucces: "supprimée(s)");
    }

    private async void OnTraitee(object sender, RoutedEventArgs e)
    {
        var sel = SelectionMultiple;
        if (sel.Count == 0) return;

        // Marked rows are described to the user as never offered for integration again, so this
        // action asks for the same explicit Yes.
        var confirmation = MessageBox.Show(
            $"Marquer {Cible(sel)} comme traitée(s) de votre côté ?\n\nÀ utiliser si vous les avez corrigées directement dans Sage, ou si elles doivent être abandonnées. Elles ne seront plus jamais reproposées à l'intégration.",
            "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes) return;

        await ExecuterLotAsync(sel, l => _serveur.MarquerEcritureTraiteeAsync(l.Id),
            verbeSucces: "marquée(s) comme traitée(s)");
    }

    private async void OnRemettre(object sender, RoutedEventArgs e)
    {
        var sel = SelectionMultiple;
        if (sel.Count == 0) return;

        // Requeued rows are retried unchanged at the next synchronization, so this is meant for
        // use after the cause has been fixed in Sage.
        var confirmation = MessageBox.Show(
            $"Remettre {Cible(sel)} en file d'attente ?\n\nElles seront de nouveau tentées telles quelles à la prochaine synchronisation (à utiliser après avoir corrigé un exercice / une période / une règle dans Sage).",
            "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes) return;

        await ExecuterLotAsync(sel, l => _serveur.RemettreEcritureEnFileAsync(l.Id),
            verbeSucces: "remise(s) en file d'attente");
    }

    private void OnFermer(object sender, RoutedEventArgs e) => Close();
}
