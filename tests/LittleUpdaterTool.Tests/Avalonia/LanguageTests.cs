/*
 * Setting Culture on the container's preferences raises CultureChanged with the culture name,
 * stores the choice and switches the texts AvaloniaTranslationManager serves.
 */
using System.Globalization;
using Autofac;
using LittleUpdaterTool.Avalonia;
using LittleUpdaterTool.Avalonia.Localization;
using LittleUpdaterTool.Avalonia.Model;

namespace LittleUpdaterTool.Tests.Avalonia;

public class LanguageTests
{
    [Fact]
    public void Choosing_a_language_stores_it_and_changes_the_texts()
    {
        var preferences = new App().Container.Resolve<IAvaloniaPreferencesModel>();
        var changes = new List<string>();
        preferences.CultureChanged += (sender, culture) => changes.Add(culture.Name);

        preferences.Culture = new CultureInfo("zh-Hans");
        // A freshly made model reads back the stored preference, which shows the choice was
        // persisted.
        Assert.Equal("zh-Hans", new AvaloniaPreferencesModel().Culture.Name);
        Assert.Equal("文件", AvaloniaTranslationManager.Instance["menu_File"]);

        preferences.Culture = new CultureInfo("en");
        Assert.Equal("File", AvaloniaTranslationManager.Instance["menu_File"]);
        Assert.Equal(new[] { "zh-Hans", "en" }, changes);
    }
}
