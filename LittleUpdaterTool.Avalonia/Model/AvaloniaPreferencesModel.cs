/*
 * Persists the last good configuration path and the UI culture in application preferences. Setting
 * Culture stores the culture name, then re-reads it and pushes it to the translation manager
 * before notifying CultureChanged subscribers.
 */
using System;
using System.Globalization;
using System.Threading;
using Avalonia.Preferences;
using LittleUpdaterTool.Avalonia.Localization;

namespace LittleUpdaterTool.Avalonia.Model;

public class AvaloniaPreferencesModel : IAvaloniaPreferencesModel
{

    public string LastGoodConfigurationPath
    {
        // Returns an empty string when nothing was saved, which the refresh sequence treats as "no
        // saved config".
        get => _preferences.Get(nameof(LastGoodConfigurationPath), string.Empty) ?? string.Empty;
        set => _preferences.Set(nameof(LastGoodConfigurationPath), value);
    }

    readonly IPreferences _preferences = new Preferences();

    public CultureInfo Culture
    {
        // Read from preferences on every access. Before anything is stored, the default comes from
        // getDefaultCultureName.
        get => new(_preferences.Get(nameof(Culture), getDefaultCultureName()) ?? "en");
        set
        {
            string tag = value.Name;
            _preferences.Set(nameof(Culture), tag);
            InvalidatePlatformCulture();
        }
    }

    public event EventHandler<CultureInfo>? CultureChanged;

    /// <summary>
    /// Examples: a UI culture of zh-TW gives "zh", which maps to "zh-Hans". de-DE maps to "en".
    /// </summary>
    private string getDefaultCultureName()
    {
        //if we have a chinese UICulture by default, set our default to chinese.
        return Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh-Hans" : "en";
    }

    public void InvalidatePlatformCulture()
    {
        // first potential place to initialize the AvaloniaTranslationManager CurrentCulture
        CultureInfo culture = Culture;
        // The manager is updated before the event fires, so handlers already see translated
        // strings in the new culture.
        AvaloniaTranslationManager.Instance.SetCulture(culture);
        CultureChanged?.Invoke(this, culture);
    }
}
