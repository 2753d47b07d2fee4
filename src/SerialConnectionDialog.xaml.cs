/*
 * Opens or closes the serial port through the shared view model. Connect toggles a closed port,
 * then waits and returns true only if the port actually opened. On an open port, Connect closes it
 * and the dialog stays open.
 */
using System.Windows;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    public partial class SerialConnectionDialog : Window
    {
        private readonly MainViewModel _viewModel;

        public SerialConnectionDialog(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.IsPortOpen)
            {
                _viewModel.ExecuteTogglePort();
                // Polls IsBusy every 50 ms without blocking the UI, since the toggle call doesn't
                // report when it is done.
                while (_viewModel.IsBusy)
                    await System.Threading.Tasks.Task.Delay(50);
                if (_viewModel.IsPortOpen)
                    this.DialogResult = true;
            }
            else
            {
                await _viewModel.ClosePortAsync();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
