using System.Windows;

namespace MovieDatabase
{
    public partial class App : Application
    {
    }

}
