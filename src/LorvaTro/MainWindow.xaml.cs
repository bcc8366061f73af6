/*
 * Makes a new MainViewModel the data context and starts it once the window has loaded.
 */
using System.Windows;

namespace LorvaTro
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var model = new MainViewModel();
            DataContext = model;
            Loaded += async (s, e) => await model.StartAsync();
        }
    }
}
