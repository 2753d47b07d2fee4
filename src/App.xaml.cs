/*
 * Application entry. App.xaml opens MainWindow at startup and holds the shared resources: the
 * secondary text brush, the two converters and the template for bit-field segment choices.
 */
using System.Windows;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// 绝缘电阻在线监测平台应用程序。
    /// </summary>
    public partial class App : Application
    {
    }
}
