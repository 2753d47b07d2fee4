/*
 * Shows the operator a short Chinese guide to the main tasks: opening the serial port, adding
 * slaves, polling, predefined commands, history and device types. The text lives in the XAML; the
 * close button is the cancel button, so it and Esc end the dialog.
 */
using System.Windows;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// 帮助窗口。
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
