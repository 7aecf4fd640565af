/*
 * Declares the WPF application class; its empty constructor adds no startup logic of its own.
 */
using System.Windows;

namespace MovieDatabase
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
