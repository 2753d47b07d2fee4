/*
 * Asks for the address range to probe when slaves are added: a start address and how many
 * consecutive addresses follow it. The boxes start at the first unused address and a count of 1.
 * OK closes the dialog only when the whole range lies within 1 to 255; otherwise it names the
 * problem and stays open. The accepted values are read from StartAddress and Count.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// 添加从机对话框：输入起始地址和数量。
    /// </summary>
    public partial class AddSlaveDialog : Window
    {
        /// <summary>
        /// First address of the range; holds the constructor's default until OK accepts the input.
        /// </summary>
        public byte StartAddress { get; private set; }

        /// <summary>
        /// Number of consecutive addresses to probe, at least 1; StartAddress + Count - 1 never
        /// exceeds 255 once OK has accepted the input.
        /// </summary>
        public int Count { get; private set; }

        public AddSlaveDialog(byte firstUnused)
        {
            InitializeComponent();
            StartAddress = firstUnused;
            Count = 1;
            StartAddressBox.Text = firstUnused.ToString(CultureInfo.InvariantCulture);
            CountBox.Text = "1";
        }

        /// <summary>
        /// The start address is parsed like a card's slave text (decimal, or hex with 0x). The
        /// range check compares the count with the room left above the start, so a huge count
        /// cannot overflow the sum.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            byte start;
            if (!PollTarget.TryParseSlaveAddress(StartAddressBox.Text, out start))
            {
                ShowInputError("起始地址无效，请输入 1~255 之间的地址。", StartAddressBox);
                return;
            }

            int count;
            if (!int.TryParse((CountBox.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1)
            {
                ShowInputError("数量无效，请输入不小于 1 的整数。", CountBox);
                return;
            }

            if (count > 256 - start)
            {
                ShowInputError(string.Format("地址范围超出 255：从地址 {0} 开始最多可添加 {1} 个。", start, 256 - start), CountBox);
                return;
            }

            StartAddress = start;
            Count = count;
            DialogResult = true;
        }

        private void ShowInputError(string message, TextBox box)
        {
            MessageBox.Show(this, message, "参数错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            box.Focus();
            box.SelectAll();
        }
    }
}
