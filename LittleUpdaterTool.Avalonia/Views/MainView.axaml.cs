/*
 * Code-behind for a menu that switches the app's display language and shows an About popup. The
 * language handlers resolve the preferences model from the app's Autofac container and give it a
 * new culture, while the About handler reads the running assembly's version.
 */
using System;
using System.Globalization;
using System.Reflection;
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using LittleUpdaterTool.Avalonia.Model;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace LittleUpdaterTool.Avalonia.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }

        private void EnglishMenuItem_OnClick(object? sender, RoutedEventArgs e)
        {
            // The neutral culture "en" is used rather than a regional one such as en-US.
            App.Instance.Container.Resolve<IAvaloniaPreferencesModel>().Culture =
                new CultureInfo("en");
        }

        private void ChineseMenuItem_OnClick(object? sender, RoutedEventArgs e)
        {
            // "zh-Hans" is the script-based neutral culture for Simplified Chinese.
            App.Instance.Container.Resolve<IAvaloniaPreferencesModel>().Culture =
                new CultureInfo("zh-Hans");
        }

        private async void MenuItem_OnClick(object? sender, RoutedEventArgs e)
        {
            // The box opens as a popup over this control. If the assembly has no version, the
            // interpolation prints nothing after "Version ".
            await MessageBoxManager
                .GetMessageBoxStandard("About", $"Version {Assembly.GetExecutingAssembly().GetName().Version}", ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterOwner)
                .ShowAsPopupAsync(this);
        }
    }
}
