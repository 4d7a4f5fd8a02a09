using System;
using System.Data;
using System.Windows;
using Landezo.Controls.TimingDiagram;
using Landezo.Models;
using Landezo.Utils;
using Localization;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Pages
{
    /// <summary>
    /// PC logger: the interval, threshold and difference panels start PcLoggerModel; each time it
    /// raises, the present measured values of the device become a row of the table and the
    /// diagrams.
    /// </summary>
    public partial class PcLoggerPage : PageBase
    {
        /// <summary>Manifest name of the table layout (Pages/LoggerLayout.xml).</summary>
        internal const string LoggerLayout = "Landezo.Pages.LoggerLayout.xml";

        private readonly DataTable _table;

        public PcLoggerPage()
        {
            InitializeComponent();
            _table = new ObjectDataProviderFromXml().GetDataTable(LoggerLayout);
            LoggerGrid.ColumnsEx = new ObjectDataProviderFromXml().GetGridColumns(LoggerLayout);
            LoggerGrid.ItemsSource = _table.DefaultView;
            SelectedGrid = LoggerGrid;
            // The diagrams take the container's DataContext when they are added.
            LoggerDiagrams.DataContext = LoggerGrid;
            LoggerDiagrams.SetValue(DiagramContainer.ItemsSourceProperty, new ObjectDataProviderFromXml().GetDiagrams(LoggerLayout));

            // An empty table has nothing to lose on exit.
            PcLoggerModel.Instance.IsDataSaved = true;
            PcLoggerModel.Instance.LoggerRaised += (o, e) => App.GuiInvoke((Action)AddRow);
            DeviceModel.Instance.PropertyChanged += (o, e) => App.GuiInvoke((Action)(() => DeviceModel_PropertyChanged(e)));
        }

        private void AddRow()
        {
            var row = _table.NewRow();
            row["Timestamp"] = DateTime.Now;
            foreach (var value in DeviceModel.Instance.MeasValueCollection)
            {
                var column = value.Channel + "-" + value.Name;
                if (value.IsPresent && _table.Columns.Contains(column))
                    row[column] = value.Value;
            }
            _table.Rows.Add(row);
            PcLoggerModel.Instance.IsDataSaved = false;
        }

        private void ClearBt_Click(object sender, RoutedEventArgs e)
        {
            if (PcLoggerModel.Instance.IsRunning)
                return;
            if (!PcLoggerModel.Instance.IsDataSaved &&
                MessageBox.Show("Discard the logged data?", Translate.Get("CONFIRMATION"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _table.Rows.Clear();
            PcLoggerModel.Instance.Reset();
            PcLoggerModel.Instance.IsDataSaved = true;
        }
    }
}
