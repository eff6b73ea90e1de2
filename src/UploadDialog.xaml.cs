using System.Windows;

namespace JaldeTec
{
    /// <summary>
    /// Interaction logic for UploadDialog.xaml
    /// </summary>
    public partial class UploadDialog : Window
    {
        public UploadDialog()
        {
            // Loads the controls declared in UploadDialog.xaml; named fields stay null until this
            // runs.
            InitializeComponent();
        }
    }
}
