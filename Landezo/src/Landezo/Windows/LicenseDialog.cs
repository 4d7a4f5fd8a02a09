/*
 * Shows the license text in the current UI language and takes a license key, formatting it as the
 * user types into five-character groups separated by dashes. Each edit is rechecked through
 * KeyHelper for the LANDEZO target, and OK is enabled once the key verifies while the acceptance
 * box is checked. OK stores the verified key through License.Instance before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;

using Landezo.Models;
using Localization;
using Localization.Dictionary;
using DORRIRIO.KeyModul;

namespace Landezo.Windows
{
    public partial class LicenseDialog : Window
    {
        public LicenseDialog(Window wnd)
        {
            Owner = wnd;

            this.DataContext = this;
            
            InitializeComponent();

            LoadLicenseText();
        }

        /// <summary>
        /// Shared by every instance of the dialog; all key checks go through it.
        /// </summary>
        private static readonly KeyHelper KeyHelper = new KeyHelper();
        
        private void OkBt_Click(object sender, RoutedEventArgs e)
        {
            // An unverified key closes the dialog without storing anything and without setting
            // DialogResult to true.
            if (VerifyLicense())
            {
                License.Instance.Store(LicenseTb.Text);
                DialogResult = true;
            }

            Close();
        }

        private bool VerifyLicense()
        {
            if (KeyHelper.VerifyKey(KeyHelper.Target.LANDEZO, LicenseTb.Text))
                return true;
            return false;
        }

        private void CancelBt_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void LoadLicenseText()
        {
            try
            {
                string license;
                // Cultures without a dedicated text fall back to the English resource.
                switch (LanguageContext.Instance.Culture.Name)
                {
                    case "de-DE": license = Properties.Resources.lic_de_DE; break;
                    case "en-US": license = Properties.Resources.lic_en_US; break;
                    case "pt-BR": license = Properties.Resources.lic_pt_BR; break;
                    case "fr-FR": license = Properties.Resources.lic_fr_FR; break;
                    case "zh-CN": license = Properties.Resources.lic_zh_CN; break;
                    default:
                        license = Properties.Resources.lic_en_US; break;
                }


                var textMerge = new System.Windows.Documents.TextRange(this.LicenseTextBox.Document.ContentStart, this.LicenseTextBox.Document.ContentEnd);
                // The resource string holds RTF, which is encoded as UTF-8 and loaded over the
                // whole document range, replacing its content.
                textMerge.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(license)), System.Windows.DataFormats.Rtf);
            }
            catch (Exception)
            {
                // Any failure in the lookup or the RTF parsing leaves a plain one-paragraph notice
                // instead.
                var fd = new FlowDocument();
                var p = new Paragraph();
                p.Inlines.Add(new Run("Unable to load license info. Please consult the manual for the license info."));
                fd.Blocks.Add(p);
                this.LicenseTextBox.Document = fd;
            }
        }

        private void LicenseTb_KeyDown(object sender, KeyEventArgs e)
        {
            // A null acceptance state counts as accepted.
            if (e.Key == Key.Return && (AcceptLicenseCb.IsChecked ?? true) && VerifyLicense())
            {
                OkBt_Click(sender, e);
            }
        }

        /// <summary>
        /// Text after the last formatting pass, used to recognise a backspace over a trailing dash.
        /// </summary>
        private string _previousText = null;

        private void LicenseTb_TextChanged(object sender, TextChangedEventArgs e)
        {
            LicenseTb.BeginChange();
            
            try
            {
                var text = LicenseTb.Text;
                var index = LicenseTb.CaretIndex;
                // Cleared when the last edit removed a trailing dash, so the dash is not put back
                // at once. For example, previous text ABCDE- and current text ABCDE with the caret
                // at 5 match this case, and the result stays ABCDE.
                bool remove = true;

                // deletion of '-' is almost always accompanied by deletion of character left of it:
                // this is fixed here by doing both deletions at once so that we don't get a bizarre insertion
                if (_previousText != null && _previousText.Length == text.Length + 1 && index == text.Length &&
                    _previousText.EndsWith("-") && _previousText.StartsWith(text))
                {
                    remove = false;
                }

                // Walks up to the caret, capped at 23 characters, which fits four groups of five
                // with three dashes at positions 5, 11 and 17.
                for (int i = 0; i < (index + 1) && i < 23; ++i)
                {
                    if (i == index)
                    {
                        // Typing the fifth character of a group at the end appends the dash: ABCDE
                        // with the caret at 5 becomes ABCDE- with the caret at 6.
                        if (remove && (i + 1) % 6 == 0 && text.Length == i)
                        {
                            text = text.Insert(i, "-");
                            ++index;
                        }
                    }
                    else
                    {
                        if ((i + 1) % 6 == 0)
                        {
                            if (text[i] != '-')
                            {
                                // A dash shifted one place right by an insertion is dropped before
                                // the dash is restored at its slot, and the caret moves with each
                                // change.
                                if (text.Length > (i + 1) && text[i + 1] == '-')
                                {
                                    text = text.Remove(i + 1, 1);
                                    if(index > (i + 1))
                                        --index;
                                }

                                text = text.Insert(i, "-");
                                if(index > i)
                                    ++index;
                            }
                        }
                        else
                        {
                            if (text[i] == '-')
                            {
                                // Dashes at positions that are not slots, such as one pasted in,
                                // are removed.
                                text = text.Remove(i, 1);
                                if (index > i)
                                    --index;
                            }
                        }
                    }
                }


                LicenseTb.Text = text;

                _previousText = text;
                LicenseTb.Select(index, 0);

            }
            catch (Exception) {}

            LicenseTb.EndChange();

            if (VerifyLicense())
            {
                if (AcceptLicenseCb.IsChecked ?? true)
                    OkBt.IsEnabled = true;

                LicenseExclamation.Visibility = Visibility.Hidden;
            }
            else
            {
                OkBt.IsEnabled = false;
                // The warning mark appears only for non-empty text that fails verification.
                if (!String.IsNullOrEmpty(LicenseTb.Text))
                    LicenseExclamation.Visibility = Visibility.Visible;
            }
        }

        private void AcceptLicenseCb_Checked(object sender, RoutedEventArgs e)
        {
            // Checking acceptance enables OK only if the current key already verifies.
            if (VerifyLicense())
                OkBt.IsEnabled = true;
        }

        private void AcceptLicenseCb_Unchecked(object sender, RoutedEventArgs e)
        {
            OkBt.IsEnabled = false;
        }
    }
}
