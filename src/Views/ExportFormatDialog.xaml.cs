/*
 * Modal dialog that asks which export format to use and reports the answer through Choice; each
 * button sets Choice and then DialogResult, which closes the window.
 */
using System.Windows;
using TELROTIA.Helpers;

namespace TELROTIA.Views
{
    public partial class ExportFormatDialog : Window
    {
        public enum FormatChoice { Pdf, Json, Cancel }
        /// <summary>
        /// Starts as Cancel, so closing the window without pressing a button also reads as Cancel.
        /// </summary>
        public FormatChoice Choice { get; private set; } = FormatChoice.Cancel;

        public ExportFormatDialog()
        {
            InitializeComponent();
            Title            = Loc.T("Dev_ExportFormatTitle");
            PromptText.Text  = Loc.T("Dev_ExportFormatPrompt");
            CancelButton.Content = Loc.T("Cancel");
        }

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            Choice       = FormatChoice.Pdf;
            DialogResult = true;
        }

        private void Json_Click(object sender, RoutedEventArgs e)
        {
            Choice       = FormatChoice.Json;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Choice       = FormatChoice.Cancel;
            DialogResult = false;
        }
    }
}
