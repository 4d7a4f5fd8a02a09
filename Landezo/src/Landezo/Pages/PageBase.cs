/*
 * Base control for pages that show DataGridEx grids, timing diagrams and a diagram container, with
 * change notification for SelectedGrid and StatusTip. It reacts to DeviceModel property changes
 * either by clearing the PC logger's selected type or by refreshing grids and reloading
 * temperature or conductance diagrams. It also exports or prints the selected grid's rows and
 * rebuilds expander row heights in a parent Grid. Grids, diagrams and the container are looked up
 * among the logical children on every access instead of being cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Localization;
using Microsoft.Win32;
using Landezo.Controls;
using Landezo.Controls.TimingDiagram;
using Landezo.Models;
using Landezo.Utils;
using Landezo.Windows;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Pages
{
    public class PageBase:UserControl,INotifyPropertyChanged
    {
        private DataGridEx _selectedGrid;
        private string _statusTip;

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Grid used by save and print. The setter raises PropertyChanged on every assignment, even
        /// when the value is the same.
        /// </summary>
        public DataGridEx SelectedGrid
        {
            get { return _selectedGrid; }
            set
            {
                _selectedGrid = value;
                OnPropertyChanged("SelectedGrid");
            }
        }

        #endregion

        #region Event-Methods
        /// <summary>
        /// Property names are compared as plain strings. Each unit change refreshes all grids, then
        /// reloads and refits only the diagrams whose ValueY names the affected quantity, and
        /// finally refreshes the container once.
        /// </summary>
        protected void DeviceModel_PropertyChanged(PropertyChangedEventArgs e)
        {
            // if switching between PC-Logger and Data Sniffer, the selected log type must be deleted
            if (e.PropertyName == "OperatingMode")
            {
                PcLoggerModel.Instance.SelectedMeasType = null;
            }
            // if the temperature unit has changed, all diagrams with temperature curves must be modified and refreshed
            if (e.PropertyName == "IsTemperatureUnitFahrenheit")
            {
                GridRefresh();

                foreach (var d in DiagramList)
                {
                    // Diagrams without a Y value are skipped before the Contains check.
                    if (String.IsNullOrEmpty(d.ValueY))
                        continue;

                    // Matching is by substring, so any ValueY that contains TemperatureCelsius is
                    // reloaded.
                    if (d.ValueY.Contains("TemperatureCelsius"))
                    {
                        d.Reload();
                        d.FitToView();
                    }
                    
                }
                DiagramContainer.Refresh();
            }

            // if the conductance unit has changed, all diagrams with conductance curves and grids must be refreshed
            if (e.PropertyName == "IsConductanceCm")
            {
                GridRefresh();

                foreach (var d in DiagramList)
                {
                    if (String.IsNullOrEmpty(d.ValueY))
                        continue;

                    if (d.ValueY.Contains("CondConductance"))
                    {
                        d.Reload();
                        d.FitToView();
                    }
                }
                DiagramContainer.Refresh();
            }
        }

        /// <summary>
        /// Asks whether to export all rows or only the selected ones, asks for a target file, then
        /// writes CSV or XLS according to the chosen filter and marks the PC logger data as saved.
        /// </summary>
        protected void SaveBt_Click(object sender, RoutedEventArgs ev)
        {
            // ensure that DataGrid is available
            if (SelectedGrid == null)
                return;

            // prepare selection prompt
            var dlg = new SelectionPromptDialog() {DataGrid = SelectedGrid};
            dlg.Message.Text = Translate.Get("EXPORT_TO_FILE_PROMPT");
            // NOTHING means the prompt was dismissed, so no file dialog opens.
            if (dlg.Prompt() == SelectionPromptDialog.SelectionTypes.NOTHING)
                return;
            var exportSelected = (dlg.SelectionType == SelectionPromptDialog.SelectionTypes.SELECTED_ONLY);

            // save dialog
            var sfDialog = new SaveFileDialog() {Filter = "Character Separated Values (*.CSV)|*.csv|Excel (*.XLS)|*.xls", FilterIndex = 1, RestoreDirectory = true, FileName = FileUtil.FileNameWithTime("logger")};
            if (sfDialog.ShowDialog() == false)
                return;

            // export depending on file format
            try
            {
                var exporter = new DataGridFileExporter();
                // FilterIndex is 1-based and follows the order of Filter: 1 is CSV and 2 is XLS.
                if (sfDialog.FilterIndex == 1)
                    exporter.ExportCsv(SelectedGrid, sfDialog.FileName, exportSelected, (sfDialog.FilterIndex==1));
                if (sfDialog.FilterIndex == 2)
                    exporter.ExportXls(SelectedGrid, sfDialog.FileName, exportSelected);
                // Reached only when the exporter returned without throwing. Only access and IO
                // errors are caught and shown; other exceptions propagate.
                PcLoggerModel.Instance.IsDataSaved = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(MainWindow.Wnd, ex.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (IOException ex)
            {
                MessageBox.Show(MainWindow.Wnd, ex.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        // refresh all data Grids
        private void GridRefresh()
        {
            // Items.Refresh re-reads the row values, and assigning ColumnsEx to itself runs its
            // setter again for the new unit.
            foreach (var g in DataGridList)
            {
                g.Items.Refresh();
                g.ColumnsEx = g.ColumnsEx;
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Each access walks the logical tree again, so grids added later are included.
        /// </summary>
        protected IEnumerable<DataGridEx> DataGridList { get { return Globals.FindLogicalChildren<DataGridEx>(this); } }
        protected IEnumerable<TimingDiagram> DiagramList { get { return Globals.FindLogicalChildren<TimingDiagram>(this); } }
        protected DiagramContainer DiagramContainer
        {
            get
            {
                var containers = Globals.FindLogicalChildren<DiagramContainer>(this);
                // First throws InvalidOperationException when the page contains no
                // DiagramContainer.
                return containers.First();
            }
        }

        

        #endregion

        /// <summary>
        /// Only the page itself may set the tip, and each set raises PropertyChanged for bindings.
        /// </summary>
        public string StatusTip
        {
            get { return _statusTip; }
            protected set
            {
                _statusTip = value;
                OnPropertyChanged("StatusTip");
            }
        }


        #region Menu-Buttons

        // selects the selected grid on ContextMenuOpening
        protected void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            DataGridEx grid = sender as DataGridEx;
            // Senders that are not DataGridEx are ignored.
            if (grid == null)
                return;

            // focus the datagrid
            grid.Focus();
        }

        // correct grid expander layout on instrument changes
        protected void ExpandedOrCollapsed(object sender, RoutedEventArgs e)
        {
            // cast sender
            Expander me = sender as Expander;
            // Does nothing unless the sender is an Expander placed directly in a Grid.
            if (me == null)
            return;

            // exit if no matching grid
            Grid g = me.Parent as Grid;
            if (g == null)
            return;

            // refresh row layout
            g.RowDefinitions.Clear();
            // Adds one star-sized row for every child, whether or not the child is an Expander;
            // the loop below then sets the height for each expander.
            foreach (var child in g.Children)
                g.RowDefinitions.Add(new RowDefinition());

            // fix layout error
            foreach (var child in g.Children)
            {
                Expander expander = child as Expander;
                if (expander == null)
                    continue;

                // Expanders whose row index lies beyond the rebuilt rows are left unchanged.
                int rowIdx = (int)expander.GetValue(Grid.RowProperty);
                if (rowIdx >= g.RowDefinitions.Count)
                    continue;

                // Example: three expanders in rows 0 to 2, where the first is collapsed, the
                // second expanded and the third hidden, give row heights of 30, 1* and 0.
                if (expander.Visibility != Visibility.Visible)
                    g.RowDefinitions[rowIdx].Height = new GridLength(0);
                else 
                    g.RowDefinitions[rowIdx].Height = expander.IsExpanded? new GridLength(1, GridUnitType.Star) : new GridLength(30);
            }

            // open extension if selected
            if (me.IsExpanded && me.Visibility == Visibility.Visible && e != null)
                me.BringIntoView();
        }

        protected void Expander_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Passes a null event, so the layout is rebuilt without BringIntoView, which runs only
            // on a real expand or collapse event.
            ExpandedOrCollapsed(sender, null);
        }
      
        #endregion

        #region Print
        
        protected void PrintBt_Click(object sender, RoutedEventArgs e)
       {
           // Builds plain text from the selected rows of the selected grid, with one line for each
           // visible DataGridTextColumnEx, and hands it to AsciiPrint. Only grids backed by a
           // DataView are printed.
           DataGridEx grid = SelectedGrid;
           if (grid == null)
               return;

           var view = grid.ItemsSource as DataView;
           if (view == null)
               return;
           var table = view.Table;

           string text = "";
           // The text starts with the current date and time followed by a blank line.
           text += DateTime.Now.ToString() + "\r\n";
           text += "\r\n";

           // action which can be called from any thread to get selection
           IList selection = null;
           // Reads SelectedItems through App.GuiInvoke, so the grid is accessed on the GUI thread.
           App.GuiInvoke((Action)(() => selection = grid.SelectedItems));

           // for all selected Items
           for (int rowIdx = 0; rowIdx < selection.Count; rowIdx++)
           {
               DataRowView row = selection[rowIdx] as DataRowView;
               // Selected items that are not DataRowView are skipped.
               if (row == null)
                   continue;

               for (int colIdx = 0; colIdx < grid.Columns.Count; colIdx++)
               {
                   var column = grid.Columns[colIdx];
                   DataGridTextColumnEx colFull = column as DataGridTextColumnEx;
                   if (colFull == null)
                       continue;

                   // skip invisible columns
                   if (colFull.Visibility != Visibility.Visible)
                       continue;

                   // The column's Header is itself a DataGridTextColumnEx that carries Channel,
                   // Title and Unit. Example: Channel 2 and a title that translates to
                   // "Level\nMax" give "(2) Level Max", followed by " [unit]" only when the
                   // header's Unit is set; the unit text comes from the column's translated
                   // UnitKey.
                   DataGridTextColumnEx colFullHeader = colFull.Header as DataGridTextColumnEx;
                   string unit = Translate.Get(colFull.UnitKey);
                   string header = "";
                   if (!String.IsNullOrEmpty(colFullHeader.Channel))
                       header += "(" + colFullHeader.Channel + ") ";
                   header += Translate.Get(colFullHeader.Title).Replace("\n", " ");
                   if (!String.IsNullOrEmpty(colFullHeader.Unit))
                   {
                       header += " [" + unit + "]";
                   }
                   
                   // retrieve binding format
                   var colBound = colFull as System.Windows.Controls.DataGridBoundColumn;
                   string path = null;
                   IValueConverter converter = null;
                   object converterParameter = null;
                   string stringFormat = null;

                   if (colBound != null)
                   {
                       Binding bind = colFull.Binding as Binding;
                       // A bound column without a Binding object is left out of the print.
                       if (bind == null)
                           continue;

                       // some columns have no binding path
                       path = (bind.Path != null) ? bind.Path.Path : null;
                       
                       // if data bound to gui needs to be converted, apply the (inverse) converstion now
                       converter = bind.Converter;
                       converterParameter = bind.ConverterParameter;

                       stringFormat = colBound.Binding.StringFormat;
                   }

                   // lookup value
                   object value = (path != null) ? row[path] : row[colIdx];
                   if (converter != null)
                   {
                       // Convert is called with a null target type and a null culture.
                       value = converter.Convert(value, null, converterParameter, null);
                   }

                   if (value is double)
                   {
                       // NaN values are left out entirely, so a column without a reading prints no
                       // line.
                       if (!Double.NaN.Equals((double)value))
                       {
                           // Formats with the binding's StringFormat, then swaps the current
                           // culture's decimal separator for the installed UI culture's. Example:
                           // 3.25 formatted as 3,25 under a comma culture becomes 3.25 when the
                           // installed UI culture uses a point.
                           var val = ((double)value).ToString(stringFormat).Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,CultureInfo.InstalledUICulture.NumberFormat.NumberDecimalSeparator);
                           text += String.Format("{0}\t{1}\r\n", "\x08" + header + ":", val);    
                       }
                   }
                   else
                   {
                       // Other values are printed with ToString. Each field line is the header, a
                       // colon, a tab and the value.
                       string val = value.ToString();
                       text += String.Format("{0}\t{1}\r\n", "\x08" + header + ":", val);
                   }
               }

               // spacer to separate measurements
               text += "\r\n";
           }
           // A blank line closes the body before the footer.
           text += "\r\n";

           // add footer
           text += "\r\n\r\r \r\n";

           // print everything
           new AsciiPrint().DoFormattedPrint(text); 
       }

        #endregion
    }
}
