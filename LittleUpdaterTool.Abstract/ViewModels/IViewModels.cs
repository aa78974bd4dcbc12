/*
 * Marks view models as raising property-change notifications.
 */
using System.ComponentModel;

namespace LittleUpdaterTool.Abstract.ViewModels;

public interface IBaseViewModel : INotifyPropertyChanged { }

public interface IMainViewModel : IBaseViewModel { }
