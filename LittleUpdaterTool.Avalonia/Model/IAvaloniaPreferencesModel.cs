/*
 * Declares the Avalonia app's saved settings: the last good configuration path and the culture,
 * with an event for culture changes.
 */
using System;
using System.Globalization;

namespace LittleUpdaterTool.Avalonia.Model;

public interface IAvaloniaPreferencesModel
{
    string LastGoodConfigurationPath { get; set; }
    CultureInfo Culture { get; set; }
    event EventHandler<CultureInfo>? CultureChanged;
    void InvalidatePlatformCulture();
}
