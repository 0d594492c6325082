using System.Windows;

namespace PanelManagerApp;

public partial class App : Application
{
}
