/*
 * Loads one dossier's journals from the server, shows them as checkable rows, and sends back the
 * ticked codes when the user saves. Loading starts on the window's Loaded event and runs again
 * only if the window is reopened. If the server says the situation journal is not yet available,
 * the list is hidden and saving is disabled. Saving reads the same row objects back from the list,
 * so a box ticked in the grid is already reflected in each row's SousControle.
 */
using System.ComponentModel;
using System.Windows;
using LorbeFen.Services;

namespace LorbeFen.WpfUI;

public partial class ControleJournauxWindow : Window
{
    /// <summary>
    /// A row object for the list; SousControle raises PropertyChanged so a bound checkbox and the
    /// row value stay in step both ways.
    /// </summary>
    public sealed class LigneJournal : INotifyPropertyChanged
    {
        private bool _sousControle;

        public string Code { get; init; } = "";
        public string Intitule { get; init; }
        public bool SousControle
        {
            get => _sousControle;
            set
            {
                _sousControle = value;
                // Raised on every set, even when the value does not change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SousControle)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly ScdServeurClient _serveur;
    private readonly string _dossierId;

    public ControleJournauxWindow(ScdServeurClient serveur, string dossierId, string dossierNom)
    {
        InitializeComponent();
        _serveur = serveur;
        _dossierId = dossierId;
        TxtEntete.Text = $"Contrôle avant validation — {dossierNom}";
        // Loading waits until Loaded so that the named controls exist before their properties are
        // set.
        Loaded += async (_, _) => await ChargerAsync();
    }

    private async Task ChargerAsync()
    {
        var (succes, message, dto) = await _serveur.ListerJournauxControleAsync(_dossierId);
        // A failed call or a missing payload only shows the error; the grid and the button keep
        // whatever state the XAML gave them.
        if (!succes || dto is null) { Message(message ?? "Chargement impossible.", true); return; }

        // Journal de situation non encore connu : grille masquee et BtnEnregistrer grise.
        if (!dto.JournalSituationDisponible)
        {
            BorderListeJournaux.Visibility = Visibility.Collapsed;
            BtnEnregistrer.IsEnabled = false;
            Message("Le journal de contrôle SCD n'a pas encore été confirmé pour cette base — il est créé automatiquement par l'Agent Serveur (à l'ajout de la base ou à sa prochaine synchronisation). Réessayez après une synchronisation.");
            return;
        }

        BorderListeJournaux.Visibility = Visibility.Visible;
        BtnEnregistrer.IsEnabled = true;
        // Codes are matched case-insensitively, so a server code "ve" ticks the row whose code is
        // "VE".
        var sousControle = new HashSet<string>(dto.JournauxSousControle, StringComparer.OrdinalIgnoreCase);
        var lignes = dto.JournauxDisponibles
            .OrderBy(j => j.Code)
            .Select(j => new LigneJournal { Code = j.Code, Intitule = j.Intitule, SousControle = sousControle.Contains(j.Code) })
            .ToList();
        ListeJournaux.ItemsSource = lignes;

        if (lignes.Count == 0)
        {
            Message("Aucun journal connu pour cette base. Lancez d'abord une synchronisation de l'Agent Serveur, puis rouvrez cette fenêtre.");
        }
    }

    /// <summary>
    /// Returns a new list holding the same row instances as the grid, or an empty list when
    /// ItemsSource is unset or holds another type.
    /// </summary>
    private List<LigneJournal> Lignes => (ListeJournaux.ItemsSource as IEnumerable<LigneJournal>)?.ToList() ?? new();

    private async void OnEnregistrer(object sender, RoutedEventArgs e)
    {
        // The full ticked set is sent each time; an empty list is a valid save and means no
        // journal is under control.
        var coches = Lignes.Where(l => l.SousControle).Select(l => l.Code).ToList();
        var (succes, message) = await _serveur.DefinirJournauxControleAsync(_dossierId, coches);
        if (!succes)
        {
            Message(message ?? "Échec.", true);
            return;
        }
        Message(coches.Count == 0
            ? "Enregistré : cette base est entièrement en intégration directe."
            : $"Enregistré : {coches.Count} journal/journaux sous contrôle ({string.Join(", ", coches)}).");
    }

    private void Message(string? texte, bool erreur = false)
    {
        TxtMessage.Text = texte;
        TxtMessage.Foreground = erreur
            ? (System.Windows.Media.Brush)FindResource("ErrorBrush")
            : (System.Windows.Media.Brush)FindResource("TextGrayBrush");
        TxtMessage.Visibility = Visibility.Visible;
    }

    private void OnFermer(object sender, RoutedEventArgs e) => Close();
}
