/*
 * Base page view model: every page exposes a progress view model.
 */
using System.ComponentModel;

namespace zaldeRia.Setup.ViewModel.Pages
{
    public interface IPageViewModel : INotifyPropertyChanged
    {
        IProgressViewModel ProgressViewModel { get; }
    }
}
