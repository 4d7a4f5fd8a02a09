namespace Landezo.Panels
{
    using System.Windows;
    using System.Data;
    using Landezo.Pages;

    /// <summary>
    /// Interaction logic for LoggerViewerPanel.xaml
    /// </summary>
    public partial class LoggerViewerPanel : PageBase
    {
        public string FilePath { get; set; }
        public LoggerViewerPanel()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets the viewer data view.
        /// </summary>
        /// <value>The viewer data view.</value>
        public DataView ViewerDataView => this.ViewerDataGrid.ItemsSource as DataView;


        /// <summary>
        /// Gets the viewer table.
        /// </summary>
        /// <value>The viewer table.</value>
        public DataTable ViewerTable => this.ViewerDataView?.Table;
    }
}
