/*
 * Empty base giving derived view models ObservableObject property-change notification and
 * IBaseViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LittleUpdaterTool.Abstract.ViewModels.Base
{
    public abstract class BaseViewModel : ObservableObject, IBaseViewModel
    {
    }
}
