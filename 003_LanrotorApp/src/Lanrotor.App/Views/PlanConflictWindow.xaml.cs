using System.Windows;
using Lanrotor.Core.Cloud;

namespace Lanrotor.App.Views;

/// <summary>
/// Shown when the cloud copy and the local copy of an ablaufplan have diverged. The user
/// picks which side wins, or backs out.
/// </summary>
public partial class PlanConflictWindow : Window
{
    /// <summary>The side the user chose, or <see cref="ConflictChoice.Cancel"/>.</summary>
    public ConflictChoice Choice { get; private set; } = ConflictChoice.Cancel;

    // planName: the ablaufplan's name. remoteRevision: the cloud revision as Unix epoch
    // milliseconds. remoteWhen: the cloud copy's actual timestamp, if known; it takes
    // precedence over the revision.
    public PlanConflictWindow(string planName, long remoteRevision, DateTimeOffset? remoteWhen = null)
    {
        InitializeComponent();

        // remoteWhen wins over the revision. A revision of zero or less shows "unbekannt" instead
        // of a 1970 date.
        var when = remoteWhen?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                   ?? (remoteRevision > 0
                       ? DateTimeOffset.FromUnixTimeMilliseconds(remoteRevision).ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                       : "unbekannt");
        DetailText.Text =
            $"Ablaufplan: {planName}\n" +
            $"Stand online: {when}\n\n" +
            "Lokal gibt es Änderungen, die noch nicht übertragen wurden.";

        TakeCloudButton.Click += (_, _) => Finish(ConflictChoice.TakeCloud);
        KeepLocalButton.Click += (_, _) => Finish(ConflictChoice.KeepLocal);
        CopyButton.Click      += (_, _) => Finish(ConflictChoice.CloudAsCopy);
        CancelButton.Click    += (_, _) => Finish(ConflictChoice.Cancel);
    }

    private void Finish(ConflictChoice choice)
    {
        Choice = choice;
        // Only Cancel gives DialogResult false; every real choice gives true. Setting DialogResult
        // throws InvalidOperationException unless the window was opened with ShowDialog.
        DialogResult = choice != ConflictChoice.Cancel;
        Close();
    }
}
