using System.ComponentModel.Design;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace MovieDatabase
{
    public partial class title : Window
    {
        public title()
        {
            // Loads title.xaml; named controls stay null until this call has run.
            InitializeComponent();
        }
    }
}
