/*
 * Empty shared base that gives view models the toolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PririRel.Host.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
