using System.Windows;

namespace ITS_UPDATER
{
    public partial class App : Application
    {
    }
}
