using System.Windows;

namespace talrorix
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            App.WriteStartupDiagnostic("main_window_created");
        }
    }
}
