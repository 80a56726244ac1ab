/*
 * A WPF user control that shows a folder name, held in the control's label text.
 */
using System.Windows;
using System.Windows.Controls;
using lorvenor.fenvavo.data.access;

namespace lorvenor.fenvavo.ui.UserControls {
    public partial class FolderView : UserControl {
        public string FolderName {
            get {
                // A null label text is read as an empty string, so the getter never returns null.
                if (label.Text != null) {
                    return label.Text;
                }

                return string.Empty;
            }
            set {
                label.Text = value;
            }
        }


        public FolderView() {
            // Builds the control from its XAML, which creates the label that FolderName reads and
            // writes.
            InitializeComponent();
        }

    }
}
