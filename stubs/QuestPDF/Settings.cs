// Stand-in for QuestPDF's settings: the licence choice is kept and has no effect.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Process-wide settings.</summary>
public static class Settings
{
    /// <summary>The licence the program declares.</summary>
    public static LicenseType? License { get; set; }
}
