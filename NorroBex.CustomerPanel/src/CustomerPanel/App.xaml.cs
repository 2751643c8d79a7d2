using System.Windows;

namespace NorroBex.CustomerPanel;

public partial class App : Application
{
}
