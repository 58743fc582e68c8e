using App.Resources;

namespace LumenSkin;

public partial class App
{
    /// <summary>Mutex names: this program's, and the one its earlier name used.</summary>
    private static string SingleInstanceName => $@"Local\{StringTable.StringAt174()}.SingleInstance";

    private static string LegacySingleInstanceName => $@"Local\{StringTable.StringAt176()}.SingleInstance";
}
