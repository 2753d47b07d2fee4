/*
 * Copies the poll cycle, the auto-test interval, its unit and the enabled flag into the controls.
 * OK sends the raw texts and indexes to TryApplySystemConfig and closes only on success; otherwise
 * it shows the error and stays open.
 */
using System.Windows;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    public partial class SystemConfigWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public SystemConfigWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            PollCycleBox.Text = viewModel.PollCycleSecondsText;
            AutoTestBox.Text = viewModel.AutoTestIntervalText;
            // Any unit index other than 1 shows as the first entry; enabled maps to index 0 and
            // disabled to index 1.
            AutoTestUnitBox.SelectedIndex = viewModel.AutoTestIntervalUnitIndex == 1 ? 1 : 0;
            AutoTestEnabledBox.SelectedIndex = viewModel.AutoTestEnabled ? 0 : 1;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string error;
            if (!_viewModel.TryApplySystemConfig(
                PollCycleBox.Text,
                AutoTestBox.Text,
                AutoTestUnitBox.SelectedIndex,
                AutoTestEnabledBox.SelectedIndex == 0,
                out error))
            {
                MessageBox.Show(this, error, "配置无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }
    }
}
