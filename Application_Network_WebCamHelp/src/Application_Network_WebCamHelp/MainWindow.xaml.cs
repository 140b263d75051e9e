/*
 * The help program's main window, created by App only in the first running instance.
 */
namespace Application_Network_WebCamHelp {
    public partial class MainWindow {
        public MainWindow() {
            InitializeComponent();
        }
    }
}
