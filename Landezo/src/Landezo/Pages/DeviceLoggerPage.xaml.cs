/*
 * Shows the current device's logger entries in a table whose grid columns and diagrams come from
 * the same layout as PcLoggerPage. Entries reach the page through DeviceLoggerModel's
 * LoggerValueRetrieved event and are appended one row at a time on the GUI thread. Retrieve and
 * filtered delete both pass through FilterAndGo, which checks for an active device, runs the
 * filter dialog, and hands the chosen action to DeviceLoggerModel on the BusyIndicator worker.
 * Delete all asks for confirmation and calls the device directly, while Stop only raises a flag on
 * the model.
 */
using System;
using System.Data;
using System.Windows;
using Landezo.Controls.TimingDiagram;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Utils;
using Landezo.Windows;
using Localization;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Pages
{
    /// <summary>
    /// Device logger: LogFilterDialog chooses logger type, time range and tags; DeviceLoggerModel
    /// then retrieves the filtered entries into the viewer's table and diagrams, or deletes them.
    /// </summary>
    public partial class DeviceLoggerPage : PageBase
    {
        private readonly DataTable _table;

        public DeviceLoggerPage()
        {
            InitializeComponent();
            // The table, the grid columns and the diagrams are all built from
            // PcLoggerPage.LoggerLayout, so the column names AddRow writes to are the ones the
            // layout defines.
            _table = new ObjectDataProviderFromXml().GetDataTable(PcLoggerPage.LoggerLayout);
            LoggerViewer.ViewerDataGrid.ColumnsEx = new ObjectDataProviderFromXml().GetGridColumns(PcLoggerPage.LoggerLayout);
            LoggerViewer.ViewerDataGrid.ItemsSource = _table.DefaultView;
            SelectedGrid = LoggerViewer.ViewerDataGrid;
            // The diagrams take the grid as their data context, so they show the same rows the
            // grid shows.
            LoggerViewer.ViewerDiagrams.DataContext = LoggerViewer.ViewerDataGrid;
            LoggerViewer.ViewerDiagrams.SetValue(DiagramContainer.ItemsSourceProperty, new ObjectDataProviderFromXml().GetDiagrams(PcLoggerPage.LoggerLayout));

            // App.GuiInvoke moves both handlers onto the GUI thread, so the events may be raised
            // from any thread while the table and the bound view are only changed there.
            DeviceLoggerModel.Instance.LoggerValueRetrieved += (o, e) => App.GuiInvoke((Action)(() => AddRow(e.LogEntry)));
            DeviceModel.Instance.PropertyChanged += (o, e) => App.GuiInvoke((Action)(() => DeviceModel_PropertyChanged(e)));
        }

        private void AddRow(LogEntry entry)
        {
            var row = _table.NewRow();
            row["Timestamp"] = entry.TimeStamp;
            row["LogNumber"] = entry.LogNumber;
            // A DataRow does not accept null, so a missing tag name or annotation is stored as
            // DBNull. The cast to object lets ?? mix the string with DBNull.Value.
            row["LoggerTagName"] = (object)entry.LoggerTagName ?? DBNull.Value;
            row["AnnotationText"] = (object)entry.AnnotationText ?? DBNull.Value;
            // A measured value is kept only if it is non-null and the layout has a column of its
            // name. A value named "PhPh" is stored only when the layout defines a "PhPh" column;
            // any other value is dropped without error.
            if (entry.MeasValues != null)
                foreach (var value in entry.MeasValues)
                    if (value != null && _table.Columns.Contains(value.Name))
                        row[value.Name] = value.Value;
            _table.Rows.Add(row);
            // The counter shows every row in the table, including rows left from a filtered
            // delete, since only a retrieve clears the table.
            LoggerViewer.Counter.Content = _table.Rows.Count;
        }

        private void RetrieveBt_Click(object sender, RoutedEventArgs e)
        {
            FilterAndGo(FilterAction.FilteredRetrieve);
        }

        private void DeleteFilteredBt_Click(object sender, RoutedEventArgs e)
        {
            FilterAndGo(FilterAction.FilteredDelete);
        }

        /// <summary>
        /// Reads the device's tag list for the filter dialog, then runs the chosen filter action on
        /// a worker.
        /// </summary>
        private void FilterAndGo(FilterAction action)
        {
            var device = DeviceManager.Instance.CurrentDevice;
            // Without a current device that is active, the buttons do nothing and no dialog opens.
            if (device == null || !device.IsActive)
                return;
            // On an Is907 device the tag list is read before the dialog opens, so the dialog works
            // from the device's current tags.
            if (DeviceModel.Instance.Is907)
                device.ReadIndexList("ReadLoggerTag");

            var dialog = new LogFilterDialog { Owner = MainWindow.Wnd, Icon = MainWindow.Wnd.Icon };
            if (dialog.ShowDialog() != true)
                return;
            // The tag selection is handed to the model before the worker starts.
            DeviceLoggerModel.Instance.SelectedLoggerTagList = dialog.Selected;
            // Only a retrieve clears the shown rows, so new rows replace the old ones; a filtered
            // delete leaves the table as it is.
            if (action == FilterAction.FilteredRetrieve)
                _table.Rows.Clear();

            // The action captured here decides whether the model retrieves or deletes. Any
            // exception from the worker is shown as an error box instead of being raised on the
            // page.
            BusyIndicator.Worker += (o, ea) => DeviceLoggerModel.Instance.FilterAndGo(action);
            BusyIndicator.ExceptionThrown += (o, ea) => MessageBox.Show(ea.Error.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            BusyIndicator.Run();
        }

        private void DeleteAllBt_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceManager.Instance.CurrentDevice;
            if (device == null || !device.IsActive)
                return;
            if (MessageBox.Show(Translate.Get("MSG_WARN_LOGGER_ENTRIES_DELETION"), Translate.Get("WARNING"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // The worker uses the device checked above, even if the current device changes before
            // the worker runs.
            BusyIndicator.Worker += (o, ea) => device.LoggerDeleteAll();
            BusyIndicator.ExceptionThrown += (o, ea) => MessageBox.Show(ea.Error.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            BusyIndicator.Run();
        }

        private void StopBt_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the model's flag; the page neither waits for the retrieval to end nor
            // removes rows already added.
            DeviceLoggerModel.Instance.LoggerRetrievalStopImmediately = true;
        }
    }
}
