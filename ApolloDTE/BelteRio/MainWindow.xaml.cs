/*
 * Binds the main window to a new MainWindowViewModel and adds the assembly version to the window
 * title.
 */
using System.Windows;

namespace BelteRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
            var vs = this.GetType().Assembly.GetName().Version;
            // Major, minor and build are joined with no separators, so version 1.2.3 gives "
            // V123".
            this.Title += " V" + vs.Major.ToString() + vs.Minor.ToString() + vs.Build.ToString();
            
        }
    }
}
