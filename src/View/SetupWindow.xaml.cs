/*
 * Code-behind for the setup window: it binds to the given view model and handles the window's own
 * close and minimize buttons.
 */
using System.Windows;
using zaldeRia.Setup.ViewModel;

namespace zaldeRia.Setup.View
{
    public partial class SetupWindow : Window, ISetupWindow
    {
        public SetupWindow(ISetupViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    }
}
