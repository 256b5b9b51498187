namespace Lanrotor.Domain;

public sealed class ServicePlan
{
    public int Id { get; set; }
    public string Name { get; set; } = "Neuer Ablaufplan";
    /// <summary>
    /// Date is local, while ModifiedAt is UTC. Compare ModifiedAt only with UTC values.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public string? Notes { get; set; }
    public List<PlanEntry> Entries { get; set; } = new();

    /// <summary>Dateikey für Cloud-Synchronisation (null für lokale Pläne)</summary>
    public string? CloudKey { get; set; }

    /// <summary>Aus der Cloud geladener gemeinsamer Plan</summary>
    public bool IsShared { get; set; }

    /// <summary>
    /// The dots are literal in this format, so the date reads day.month.year in every culture.
    /// </summary>
    public override string ToString() => $"{Name} ({Date:dd.MM.yyyy})";
}
