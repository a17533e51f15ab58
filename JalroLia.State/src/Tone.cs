/*
 * Classifies already formatted text into a P/L tone by its sign character; a dash means
 * unavailable and all-zero text means neutral.
 */
namespace JalroLia.State;

internal static class Tone
{
    internal static PnlTone For(string display) => display switch
    {
        "—" => PnlTone.Unavailable,
        _ when display.StartsWith('-') => PnlTone.Loss,
        _ when display.StartsWith('+') => PnlTone.Profit,
        _ when display.All(c => c is '.' or '0') => PnlTone.Neutral,
        _ => PnlTone.Profit,
    };
}
