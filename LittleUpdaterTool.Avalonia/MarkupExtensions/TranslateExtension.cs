/*
 * A XAML markup extension that turns a resource key into a live one-way binding to the translation
 * manager's indexer. Translated text then follows culture changes without reloading the view.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using LittleUpdaterTool.Avalonia.Localization;

namespace LittleUpdaterTool.Avalonia.MarkupExtensions;

public class TranslateExtension : MarkupExtension
{
    public TranslateExtension()
    {
        
    }
    
    public TranslateExtension(string key)
    {
        Key = key;
    }
    
    [ConstructorArgument("key")]
    public string Key { get; set; }

    /// <summary>
    /// Keeps the manager's public properties, including the indexer, from being trimmed, since the
    /// binding reaches them only through a path string.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(AvaloniaTranslationManager))]
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // For Key "Title" the path becomes "[Title]", which reads
        // AvaloniaTranslationManager.Instance["Title"].
        return new Binding
        {
            Mode = BindingMode.OneWay,
            Path = "[" + Key + "]",
            Source = AvaloniaTranslationManager.Instance
        };
    }
}
