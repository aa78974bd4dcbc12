/*
 * Starts the Avalonia application. The constructor builds an Autofac container first. Once the
 * framework has finished initialising, the code creates the main view for either a desktop or a
 * single-view lifetime. Outside design mode it then initialises the communication library, sets
 * the resolved main view model as the view's DataContext, updates the culture from preferences and
 * starts a repository refresh on the UI thread. The container must exist before
 * OnFrameworkInitializationCompleted runs, and the constructor ensures this.
 */
using System;
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LittleUpdaterTool.Abstract.Models;
using LittleUpdaterTool.Abstract.Sequences;
using LittleUpdaterTool.Abstract.Services;
using LittleUpdaterTool.Abstract.ViewModels;
using LittleUpdaterTool.Avalonia.Model;
using LittleUpdaterTool.Avalonia.Sequences;
using LittleUpdaterTool.Avalonia.Services;
using LittleUpdaterTool.Avalonia.Views;
using PriviTo.Abstractions.JALRAVODeviceRepository;

namespace LittleUpdaterTool.Avalonia;

public class App : Application
{
    /// <summary>
    /// Assigned in the constructor, so other code can reach the running App and its Container
    /// through this static property after startup.
    /// </summary>
    public static App Instance { get; private set; } = null;

    /// <summary>
    /// Gets the main dependency injection container
    /// </summary>
    public IContainer Container { get; private set; } = null;


    /// <summary>
    /// The main application view, an instance of <see cref="MainView"/>
    /// </summary>
    public MainView MainView { get; private set; } = null;


    /// <summary>
    /// Application constructor
    /// </summary>
    public App()
    {
        // Set static instance
        Instance = this;

        // Setup Autofac dependency injection container
        setupAutofac();
    }

    public override void Initialize()
    {
        // Loads the XAML paired with this class; Avalonia calls this before
        // OnFrameworkInitializationCompleted.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // In design mode this call and all container work below are skipped, so the designer can
        // render views without the device library.
        if (!Design.IsDesignMode)
            PriviTo.JalravoCommunication.Init("YOUR_LICENSE_KEY");

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window builds its own MainView. Keeping a reference to it lets the DataContext
            // step below treat desktop and single-view platforms the same way.
            var window = new MainWindow();
            MainView = window.MainView;
            desktop.MainWindow = window;
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            MainView = new MainView();
            singleViewPlatform.MainView = MainView;
        }

        if (!Design.IsDesignMode)
        {
            // Inject DataContext into MainView to enable proper xaml bindings; more info: https://docs.avaloniaui.net/docs/concepts/mvvm
            MainView.DataContext = Container.Resolve<IMainViewModel>();

            // Reinitialize the application to read preferences since preferences are registered to Autofac in this step
            Container.Resolve<IAvaloniaPreferencesModel>().InvalidatePlatformCulture();

            IRefreshSequenceRepositoryModelSequence refreshRepo = Container.Resolve<IRefreshSequenceRepositoryModelSequence>();

            // The async lambda is handed to the dispatcher but its task is not awaited, so base
            // initialisation continues while the refresh may still be running.
            Dispatcher.UIThread.Invoke(async () =>
            {
                await refreshRepo.RefreshRepository(false);
            });
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Setup Autofac service provider for dependency injection
    /// </summary>
    private void setupAutofac()
    {
        // Types registered without SingleInstance use Autofac's default lifetime, so each resolve
        // creates a new instance. Those marked SingleInstance are shared across the whole
        // container.
        var builder = new ContainerBuilder();
        builder.RegisterType<BootloaderAndFirmwareUpgradeSegmentSequence>().As<IBootloaderAndFirmwareUpgradeSegmentSequence>();
        builder.RegisterType<BootloaderAndFirmwareRecoverySegmentSequence>().As<IBootloaderAndFirmwareRecoverySegmentSequence>();
        builder.RegisterType<ParameterUpgradeSegmentSequence>().As<IParameterUpgradeSegmentSequence>();
        builder.RegisterType<SaveToFlashUpgradeSegmentSequence>().As<ISaveToFlashUpgradeSegmentSequence>();
        builder.RegisterType<ValidationSegmentSequence>().As<IValidationSegmentSequence>();
        builder.RegisterType<AvaloniaRefreshSequenceRepositoryModelSequence>().As<IRefreshSequenceRepositoryModelSequence>();

        builder.RegisterType<TextReaderToJobConfiguration>().As<ITextReaderToJobConfiguration>();
        builder.RegisterType<JobConfigurationToUpgradeSchema>().As<IJobConfigurationToUpgradeSchema>();
        // One shared user-interface service, so every consumer that resolves it gets the same
        // object.
        builder.RegisterType<AvaloniaUserInterfaceService>().As<IUserInterfaceService>().SingleInstance();

        builder.RegisterType<SequencesRepositoryModel>().As<ISequencesRepositoryModel>().SingleInstance();
        builder.RegisterType<FullUpgradeSequencingModel>().As<IFullUpgradeSequencingModel>().SingleInstance();
        // Read when the sequencing model is first resolved, after the licence Init.
        builder.Register(_ => PriviTo.JalravoCommunication.CurrentRepository).As<IJalravoDeviceRepository>();
        builder.RegisterType<AvaloniaPreferencesModel>().As<IAvaloniaPreferencesModel>().SingleInstance();
        builder.RegisterType<MainViewModel>().As<IMainViewModel>();
        // Built once in the constructor, before Avalonia calls OnFrameworkInitializationCompleted,
        // so the resolves there find every registration above.
        Container = builder.Build();
    }
}
