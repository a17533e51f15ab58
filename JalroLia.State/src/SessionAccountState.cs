/*
 * Holds an account's headline figures as display strings, each starting as "—", and tells bound
 * views of changes through PropertyChanged. Apply copies a live metrics update, Reset puts
 * everything back to "—", and SeedPreview fills in preview values. All three finish by raising a
 * notification for all eight properties.
 */
using System.ComponentModel;
using Sylerex.Desktop.V1;

namespace JalroLia.State;

public sealed record AccountMetricsSeed(
    string Balance,
    string Equity,
    string MarginUsed,
    string FreeMargin,
    string MarginLevel,
    string UnrealizedPnl);

public sealed class AccountMetricsRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Balance { get; private set; } = "—";
    public string Equity { get; private set; } = "—";
    public string Credit { get; private set; } = "—";
    public string MarginUsed { get; private set; } = "—";
    public string FreeMargin { get; private set; } = "—";
    public string Bonus { get; private set; } = "—";
    public string MarginLevel { get; private set; } = "—";
    public string UnrealizedPnl { get; private set; } = "—";

    private void RaiseAll()
    {
        // Every property is announced after each update, whether or not its value changed, so
        // listeners re-read the whole set.
        foreach (var p in new[] { nameof(Balance), nameof(Equity), nameof(Credit), nameof(MarginUsed),
            nameof(FreeMargin), nameof(Bonus), nameof(MarginLevel), nameof(UnrealizedPnl) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }

    public void Apply(AccountMetricsChanged metrics)
    {
        // Null or empty incoming values become "—". MarginLevel and UnrealizedPnl are not set here
        // and keep their previous text.
        Balance = Dash(metrics.Balance);
        Equity = Dash(metrics.Equity);
        Credit = Dash(metrics.Credit);
        MarginUsed = Dash(metrics.MarginUsed);
        FreeMargin = Dash(metrics.FreeMargin);
        Bonus = Dash(metrics.Bonus);
        RaiseAll();
    }

    public void Reset()
    {
        Balance = Equity = Credit = MarginUsed = FreeMargin = Bonus = MarginLevel = UnrealizedPnl = "—";
        RaiseAll();
    }

    internal void SeedPreview(AccountMetricsSeed seed)
    {
        // Seed values are copied as given, without the dash substitution; Credit and Bonus keep
        // their current values.
        Balance = seed.Balance;
        Equity = seed.Equity;
        MarginUsed = seed.MarginUsed;
        FreeMargin = seed.FreeMargin;
        MarginLevel = seed.MarginLevel;
        UnrealizedPnl = seed.UnrealizedPnl;
        RaiseAll();
    }

    private static string Dash(string value) => string.IsNullOrEmpty(value) ? "—" : value;
}
