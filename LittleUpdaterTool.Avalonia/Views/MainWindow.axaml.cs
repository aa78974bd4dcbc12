/*
 * Loads the window's XAML and keeps a reference to its child control named MainView.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LittleUpdaterTool.Avalonia.Views;

public class MainWindow : Window
{
    public MainView MainView;
    public MainWindow()
    {
        InitializeComponent();
    }
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        MainView = this.FindControl<MainView>("MainView");
    }
}
