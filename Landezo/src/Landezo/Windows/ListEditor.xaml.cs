/*
 * Dialog for editing a list of text entries, each tied to a numbered index, which keeps the
 * numbers of texts that stay unchanged. OrigIndexList must be set before the dialog is used,
 * because its setter creates both the working list and the delete list. The user adds, renames,
 * deletes, loads or saves entries in the working list. On OK, BuildIndexes matches them to the
 * original by text, collects original numbers that are no longer used into DeleteIndexList and
 * numbers the new entries. Index -2 marks an entry just added and not yet edited, and -1 an entry
 * waiting for a number.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Landezo.Utils;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Windows
{
    /// <summary>
    /// Logger Ethernet / Profibus text index editor
    /// </summary>
    public partial class ListEditor
    {
        /// <summary>
        /// Snapshot supplied by the caller; only BuildIndexes reads it, to match texts and find
        /// numbers that are no longer used.
        /// </summary>
        private IndexList _origIndexList;
        /// <summary>
        /// Working list edited by the dialog's handlers and returned through NewIndexList.
        /// </summary>
        private IndexList _newIndexList;
        /// <summary>
        /// When true, OK asks for confirmation if any original number would be deleted.
        /// </summary>
        private readonly bool _warnOnDelete;

        /// <summary>
        /// Constructor
        /// </summary>
        public ListEditor(bool warnOnDelete)
        {
            InitializeComponent();
            _warnOnDelete = warnOnDelete;
        }

        /// <summary>
        /// Original (readonly) Index List
        /// </summary>
        public IndexList OrigIndexList
        {
            set
            {
                _origIndexList = value;
                // Both lists take the original's MaxItems, which BuildIndexes also uses as the
                // upper limit for new numbers.
                _newIndexList = new IndexList(_origIndexList.MaxItems);
                _deleteIndexList = new IndexList(_origIndexList.MaxItems);

                // The working list starts with every original entry, so pressing OK with no edits
                // matches every original text and produces no deletions.
                foreach (var item in _origIndexList)
                    _newIndexList.Add(item);
            }
        }

        /// <summary>
        /// NewIndexList
        /// </summary>
        public IndexList NewIndexList
        {
            get { return _newIndexList; }
        }

        /// <summary>
        /// DeleteIndexList
        /// </summary>
        public IndexList DeleteIndexList
        {
            get { return _deleteIndexList; }
        }

        /// <summary>
        /// Filled by BuildIndexes with one entry with empty text for each original number no longer
        /// in use.
        /// </summary>
        private IndexList _deleteIndexList;
        /// <summary>
        /// Ok, Cancel Button event handler
        /// </summary>
        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            // Only OK builds indexes and sets DialogResult; any other sender just closes and
            // leaves DialogResult unset.
            if(sender.Equals(OkBt))
            {
                // BuildIndexes runs before the warning so that DeleteIndexList is current; if the
                // warning is cancelled, the numbers it assigned stay on the entries and the dialog
                // remains open.
                BuildIndexes();

                if (DeleteIndexList.Count > 0 && _warnOnDelete)
                    if (MessageBox.Show(Localization.Translate.Get("MSG_WARN_LOGGER_ENTRIES_DELETION"), Localization.Translate.Get("WARNING"),
                        MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
                    {
                        e.Handled = true;
                        return;
                    }

                DialogResult = true;
            }

            Close();
        }


        /// <summary>
        /// Add Button event handler
        /// </summary>
        private void NewBt_Click(object sender, RoutedEventArgs e)
        {
            // Index -2 keeps the new entry out of BuildIndexes numbering until
            // EditableText_LostFocus turns it into -1.
            var entry = new IndexEntry
                            {
                                Value = "", Index = -2
                            };

            NewIndexList.Add(entry);
            // Selecting the entry makes it the target of a following rename.
            List.SelectedItem = entry;
        }

        /// <summary>
        /// Rename Button event handler
        /// </summary>
        private void RenameBt_Click(object sender, RoutedEventArgs e)
        {
            // Renaming works only with exactly one selected entry.
            var indexEntry = List.SelectedItems.Count == 1 ? (List.SelectedItems[0] as IndexEntry) : null;
            if (indexEntry == null) return;

            var listBoxItem = List.ItemContainerGenerator.ContainerFromItem(List.SelectedItem) as ListBoxItem;
            // hide the ListBoxItem Data Template
            if (listBoxItem == null) return;

            // Setting Tag marks the container as being edited; EditableText_LostFocus and the
            // Escape key set it back to false.
            listBoxItem.Tag = true;
        }

        /// <summary>
        /// Delete Button event handler
        /// </summary>
        private void DeleteBt_Click(object sender, RoutedEventArgs e)
        {
            var selectedItemList = List.SelectedItems	;
            if (selectedItemList == null) return;

            // Each selected entry is compared with the working list entries by Index, not by text,
            // and the selected entry itself is what gets removed on each match.
            for (var i = selectedItemList.Count-1; i >= 0; i--)
            {
                var selectedEntry = (IndexEntry) selectedItemList[i];
                for (var j = _newIndexList.Count-1; j >= 0; j--)
                {
                    var entry = _newIndexList[j];
                    if (selectedEntry.Index == entry.Index)
                    {
                        _newIndexList.Remove(selectedEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Write out a text file containing the List items
        /// </summary>
        private void WriteFile(string filePath)
        {
            try
            {
                // FileMode.Create truncates an existing file, and UTF8Encoding's default
                // constructor writes no byte order mark; only each entry's text is written, one
                // per line, without its number.
                var writer = new StreamWriter(new FileStream(filePath, FileMode.Create), new System.Text.UTF8Encoding());
                foreach (var t in _newIndexList)
                    writer.WriteLine(t.Value);
                writer.Close();
            }
            catch (UnauthorizedAccessException e)
            {
                // Access and I/O errors are shown to the user; any other exception passes to the
                // caller.
                MessageBox.Show(Localization.Translate.Get("MSG_FILE_WRITE_FAILED") + e.Message, 
                    Localization.Translate.Get("ERROR"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
            catch (IOException e)
            {
                MessageBox.Show(Localization.Translate.Get("MSG_FILE_WRITE_FAILED") + e.Message, 
                    Localization.Translate.Get("ERROR"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Populate List from vanilla text file
        /// </summary>
        private void ReadFile(string filePath)
        {
            try
            {
                // Carriage returns are stripped so that CRLF and LF line endings split into the
                // same lines.
                var lines = FileUtil.GetFileTextFromUtf8WithoutBomOrAnsiEncoding(filePath).Replace("\r", "").Split('\n');
                // The current list is cleared only after the read succeeds, so a failed read
                // leaves the list as it was.
                _newIndexList.Clear();
                foreach (var line in lines)
                {
                    // Blank lines, including the one after a trailing newline, are skipped.
                    if (string.IsNullOrEmpty(line))
                        continue;
                    // Read entries get Index -1, so BuildIndexes restores the original number of
                    // any text that matches an original entry and gives the rest free numbers.
                    var indexEntry = new IndexEntry {Index = -1, Value = line};
                    _newIndexList.Add(indexEntry);
                }

                if (_newIndexList.Count > 0) List.ScrollIntoView(_newIndexList[0]);
            }
            catch (FileNotFoundException) // not required to exist
            {
                // A missing file is not reported to the user; it and any other failure are only
                // traced.
                Trace.WriteLine("File does not exist: " + filePath);
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to read" + e.Message);
            }
        }

        /// <summary>
        /// Reconciles the working list with the original: an original number stays with its text
        /// while that text is present, and is queued for deletion when neither its text nor its
        /// number remains. Example: original 0 A, 1 B, 2 C and a loaded file A, C, D (all -1) give
        /// A 0 and C 2, queue a delete entry for 1, and give D the first free number, 1.
        /// </summary>
        private void BuildIndexes()
        {
            // remove previous indexes so we can reassign during insertions
            _deleteIndexList.Clear();
            foreach (var indexEntry in _origIndexList)
            {
                if (!_newIndexList.ContainsValue(indexEntry.Value) && !_newIndexList.ContainsIndex(indexEntry.Index))
                {
                    // Inserting at 0 builds DeleteIndexList in the reverse of the original order.
                    _deleteIndexList.Insert(0, new IndexEntry {Index = indexEntry.Index, Value=""});
                }

                // A text match overwrites whatever Index the working entry had with the original
                // number.
                if (_newIndexList.ContainsValue(indexEntry.Value))
                {
                    _newIndexList.GetByValue(indexEntry.Value).Index = indexEntry.Index;
                }
            }

            foreach (var t in _newIndexList)
            {
                // Only entries still at -1 are numbered; -2 entries and entries that already have
                // a number are left as they are.
                if (t.Index != -1) continue;

                int j;
                for (j=0; j<_newIndexList.MaxItems; j++)
                {
                    // A number counts as free when no entry holds it, or when a single entry with
                    // empty text holds it.
                    if (_newIndexList.ContainsIndex(j)
                        && _newIndexList.GetByIndex(j).Value.Equals("") 
                        && _newIndexList.CountIndex(j) <= 1)
                        break;

                    if (!_newIndexList.ContainsIndex(j))
                        break;
                }
                // When the loop runs out, j equals MaxItems and no number is free.
                if (j < _newIndexList.MaxItems)
                    t.Index = j;
                else
                    Trace.TraceError("no more indexes.");
            }
        }

        /// <summary>
        /// Import list from file
        /// </summary>
        private void LoadBt_Click(object sender, RoutedEventArgs e)
        {
            var openFile = new OpenFileDialog
                               {
                                   Filter = "Text File (*.TXT)|*.txt",
                                   FilterIndex = 1,
                                   RestoreDirectory = false,
                                   FileName = _lastFileName
                               };

            // Cancelling the dialog leaves the list untouched; the chosen path is kept as the
            // default file name for the next load or save.
            if (openFile.ShowDialog() == false) return;
            _lastFileName = openFile.FileName;
            ReadFile(openFile.FileName);
        }

        /// <summary>
        /// Shared by LoadBt_Click and SaveBt_Click as the dialogs' initial file name; null until a
        /// file is picked.
        /// </summary>
        private string _lastFileName;

        /// <summary>
        /// Export list to file
        /// </summary>
        private void SaveBt_Click(object sender, RoutedEventArgs e)
        {
            var saveFile = new SaveFileDialog
                               {
                                   Filter = "Text File (*.TXT)|*.txt",
                                   FilterIndex = 1,
                                   RestoreDirectory = false,
                                   FileName = _lastFileName
                               };
            if (saveFile.ShowDialog() == false) return;
            _lastFileName = saveFile.FileName;
            WriteFile(saveFile.FileName);
        }

        /// <summary>
        /// Edit textbox lost focus event handler
        /// </summary>
        private void EditableText_LostFocus(object sender, RoutedEventArgs e)
        {
            var listBoxItem = List.ItemContainerGenerator.ContainerFromItem(List.SelectedItem) as ListBoxItem;
            // hide the ListBoxItem Data Template
            if (listBoxItem == null) return;
            // Clearing Tag ends editing on this container.
            listBoxItem.Tag= false;

            // tell the datagrid the database changed for autosave.. hack
            var selectedEntry = List.SelectedItem as IndexEntry;
            if (selectedEntry != null)
            {
                // Only a just-added entry moves from -2 to -1; an entry that already has a number
                // keeps it, so a renamed entry keeps its number while its text changes.
                selectedEntry.Index = selectedEntry.Index == -2
                    ? -1 : selectedEntry.Index;
                selectedEntry.FirePropertyChanged();
            }
        }

        /// <summary>
        /// Move focus away from the edit textbox on Enter,
        /// hide the edit textbox on Escape
        /// </summary>
        private void EditableText_KeyDown(object sender, KeyEventArgs e)
        {
            var tb = sender as FrameworkElement;
            if (tb == null) return;

            if (e.Key == Key.Return)
            {
                 // Moving focus away raises EditableText_LostFocus, which ends the edit.
                 tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            if (e.Key == Key.Escape)
            {
                // Escape clears Tag directly instead of moving focus.
                var listBoxItem = List.ItemContainerGenerator.ContainerFromItem(List.SelectedItem) as ListBoxItem;
                if (listBoxItem == null) return;
                listBoxItem.Tag = false;
            }
        }

        /// <summary>
        /// Automatically set focus on show edit textbox event handler
        /// </summary>
        private void EditableText_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
           var tb = sender as TextBox;
            if (tb == null) return;

            // When the textbox becomes visible, it takes focus with all its text selected.
            if (e.NewValue.Equals(true))
            {
                tb.Focus();
                tb.SelectAll();
            }
        }

        private void EditableText_Loaded(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;
            // Loaded does the same for a textbox that is already visible when it is created.
            if (tb.IsVisible)
            {
                tb.Focus();
                tb.SelectAll();
            }
        }

        /// <summary>
        /// Double click show/hide edit textbox event handler
        /// </summary>
        private void ViewableText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // edit on double left click
            if (e.ClickCount > 1)
            {
                // RenameBt_Click never reads its arguments, so null is passed; marking the event
                // handled stops it from reaching further handlers.
                RenameBt_Click(null, null);
                e.Handled = true;
            }
        }
    }
}
