/*
 * Shows each proposal from a CCLI match result as a checkable row, keeps a live count of checked
 * rows, and on confirmation exposes the chosen proposals plus two flags for which fields to write.
 * The rows are built once in the constructor, and each row's SelectionChanged event drives the
 * count shown in CountHint. Apply is the only place that fills Accepted and reads the two
 * checkboxes. If the user cancels, Accepted stays an empty list and both flags stay true, so
 * callers should read them only after DialogResult is true.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Lanrotor.Core.Ccli;

namespace Lanrotor.App;

/// <summary>Kontrolldialog vor dem Massen-Abgleich: je Vorschlag bestätigen oder abwählen.</summary>
public partial class CcliMatchWindow : Window
{
    private readonly List<ProposalRow> _rows;

    /// <summary>Die zu übernehmenden Vorschläge (nach „Übernehmen“).</summary>
    public List<CcliMatchProposal> Accepted { get; private set; } = [];
    public bool ApplyCcli { get; private set; } = true;
    public bool ApplyCopyright { get; private set; } = true;

    public CcliMatchWindow(CcliMatchResult result)
    {
        InitializeComponent();

        // A row starts checked only when its proposal has a change and its confidence is not Low.
        // For example, a Low proposal with a new number starts unchecked, and so does any proposal
        // without a change.
        _rows = [.. result.Proposals.Select(p => new ProposalRow
        {
            Proposal = p,
            IsSelected = p.HasChange && p.Confidence is not MatchConfidence.Low,
        })];
        // The object initializer above sets IsSelected before these handlers exist, so the
        // preselection raises no event and the count must be set explicitly at the end of the
        // constructor.
        foreach (var row in _rows)
            row.SelectionChanged += UpdateHint;

        RowList.ItemsSource = _rows;
        // This counts rows that have a change, not rows that are checked.
        var changeCount = _rows.Count(r => r.Proposal.HasChange);
        SummaryText.Text =
            $"{result.Proposals.Count} Lieder zugeordnet · {changeCount} mit Nachtrag · "
            + $"{result.Unmatched.Count} ohne Treffer · {result.Failed.Count} fehlerhaft. "
            + "Unsichere Treffer („prüfen“) sind zur Kontrolle nicht vorausgewählt.";

        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        ApplyButton.Click += (_, _) => Apply();
        // This sets the first count text, since no SelectionChanged has fired yet.
        UpdateHint();
    }

    private void UpdateHint()
        => CountHint.Text = $"{_rows.Count(r => r.IsSelected)} ausgewählt";

    private void Apply()
    {
        // IsChecked is a nullable bool, so an indeterminate (null) checkbox counts as false.
        ApplyCcli = ApplyCcliCheck.IsChecked == true;
        ApplyCopyright = ApplyCopyrightCheck.IsChecked == true;
        // The selected proposals are copied into a new list, so later changes to the rows do not
        // alter Accepted.
        Accepted = [.. _rows.Where(r => r.IsSelected).Select(r => r.Proposal)];
        DialogResult = true;
        Close();
    }

    /// <summary>Darstellungszeile eines Vorschlags mit Auswahl-Checkbox.</summary>
    public sealed class ProposalRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public required CcliMatchProposal Proposal { get; init; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value again returns here, so neither PropertyChanged nor
                // SelectionChanged fires and the count is not recalculated.
                if (_isSelected == value) return;
                _isSelected = value;
                OnChanged();
                SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Mirrors HasChange, so proposals that need no update cannot be selected.
        /// </summary>
        public bool CanSelect => Proposal.HasChange;
        public string Title => Proposal.DbSong.Title;
        public string SubInfo
        {
            get
            {
                // For SongNumber 12 and an empty author, "Nr. 12 · " is trimmed to "Nr. 12". With
                // no number and author "X" the result is "X". With neither, it is an empty string.
                var nr = Proposal.DbSong.SongNumber is { } n ? $"Nr. {n} · " : "";
                var author = string.IsNullOrWhiteSpace(Proposal.DbSong.Author) ? "" : Proposal.DbSong.Author;
                return (nr + author).Trim('·', ' ');
            }
        }

        /// <summary>
        /// Low, and any value not listed, falls through to "prüfen".
        /// </summary>
        public string ConfLabel => Proposal.Confidence switch
        {
            MatchConfidence.ByCcli => "CCLI-Nr.",
            MatchConfidence.Exact => "sicher",
            MatchConfidence.High => "Titel",
            _ => "prüfen",
        };

        /// <summary>
        /// A new brush is created on every read. Exact and High share one colour.
        /// </summary>
        public Brush ConfBrush => Proposal.Confidence switch
        {
            MatchConfidence.ByCcli => new SolidColorBrush(Color.FromRgb(0x8A, 0xA0, 0xA8)),
            MatchConfidence.Exact => new SolidColorBrush(Color.FromRgb(0x15, 0x9C, 0x8B)),
            MatchConfidence.High => new SolidColorBrush(Color.FromRgb(0x15, 0x9C, 0x8B)),
            _ => new SolidColorBrush(Color.FromRgb(0xD9, 0xA4, 0x41)),
        };

        public string ChangeText
        {
            get
            {
                // Example: when the stored CCLI number is empty and NewCcli is "123", the text is
                // "CCLI — → 123". When HasChange is true but neither NewCcli nor NewCopyright is
                // set, the result is an empty string.
                if (!Proposal.HasChange) return "bereits aktuell";
                var parts = new List<string>();
                if (Proposal.NewCcli is { } ccli)
                    parts.Add("CCLI " + (string.IsNullOrWhiteSpace(Proposal.DbSong.CcliNumber) ? "—" : Proposal.DbSong.CcliNumber) + " → " + ccli);
                if (Proposal.NewCopyright is not null) parts.Add("© aktualisieren");
                return string.Join("  ·  ", parts);
            }
        }

        public Brush ChangeBrush => Proposal.HasChange
            ? new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6))
            : new SolidColorBrush(Color.FromRgb(0x6E, 0x82, 0x8A));

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>Wird bei jeder Änderung der Auswahl ausgelöst (zur Live-Anzeige).</summary>
        public event Action? SelectionChanged;

        /// <summary>
        /// CallerMemberName fills n with the calling member's name, so the call from the IsSelected
        /// setter reports "IsSelected".
        /// </summary>
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
