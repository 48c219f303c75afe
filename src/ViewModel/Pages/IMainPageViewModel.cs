/*
 * Main page view model with launch state, text, description and command. It has a Reset call, and
 * Launch is an event without parameters.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace zaldeRia.Setup.ViewModel.Pages
{
    public interface IMainPageViewModel : IPageViewModel, INotifyPropertyChanged
    {
        bool CanLaunch { get; set; }
        string LaunchText { get; set; }
        string LaunchDescription { get; set; }
        ICommand LaunchCommand { get; }

        void Reset();

        event Action Launch;
    }
}
