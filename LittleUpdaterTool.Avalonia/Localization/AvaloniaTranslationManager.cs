/*
 * A single shared translation source that bindings read through its string indexer. SetCulture
 * switches the resource culture and the thread UI culture, then raises PropertyChanged. That makes
 * every indexer binding re-read its text in the new language.
 */
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using LittleUpdaterTool.Abstract.Resources;

namespace LittleUpdaterTool.Avalonia.Localization;

public class AvaloniaTranslationManager : INotifyPropertyChanged
{
    private static AvaloniaTranslationManager? _instance;
    private const string IndexerName = "Item";
    private const string IndexerArrayName = "Item[]";

    /// <summary>
    /// Created lazily on first access and then reused, so all bindings observe the same instance.
    /// </summary>
    public static AvaloniaTranslationManager Instance => _instance ??= new AvaloniaTranslationManager();

    public void SetCulture(CultureInfo culture)
    {
        StringResources.Culture = culture;
        // set default culture so we don't need to set Culture of any AvaloniaResourceInclude anymore
        Thread.CurrentThread.CurrentUICulture = culture;
        // Avalonia indexer bindings listen for "Item" or "Item[]", so both are raised to refresh
        // every [key] binding.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(IndexerName));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(IndexerArrayName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A key missing from the resources yields an empty string rather than null.
    /// </summary>
    public string this[string key] => StringResources.ResourceManager.GetString(key) ?? string.Empty;
}
