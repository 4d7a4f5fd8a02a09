using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Controls;
using System.Xml;
using System.Reflection;
using System.Windows;


using Landezo.Controls;
using Landezo.Controls.TimingDiagram;

using xGenerator;

namespace Landezo.Utils
{
    /// <summary>
    /// XML'den DataTable olusturma
    /// </summary>
    class ObjectDataProviderFromXml
    {

        /// <summary>
        /// Xml'den DataTable olusturma.
        /// </summary>
        /// <param name="dataLayoutXml">Xml URL</param>
        /// <returns>DataTable</returns>
        public DataTable GetDataTable(string dataLayoutXml)
        {

            // The same load sequence appears in all three methods: the document is read into an
            // XmlDocument, handed to a fresh XmlDataProvider, and the provider's Document is then
            // queried.
            XmlDataProvider provider = new XmlDataProvider();
            XmlDocument xDoc = new XmlDocument();
            // The name must be a manifest resource name of this assembly, as
            // Namespace.Folder.File.xml, not a file path or URL.
            StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(dataLayoutXml));
            // If no resource has the given name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException before any XML is read.
            xDoc.Load(reader);
            provider.Document = xDoc;
            DataTable dt = new DataTable();

            provider.InitialLoad();
            provider.Refresh();


            // Each child element of Meas is one measurement, and its element name becomes the
            // column name.
            foreach (XmlNode node in XmlHelper.SelectNodes(provider.Document, "/LoggerData/Meas/*"))
            {
                // Columns default to string, so a node without a usable DataType still yields a
                // column.
                Type type = typeof(string);
                string IsChannel = XmlHelper.GetAttribute(node, "IsChannel");

                if (node.Attributes["DataType"] != null)
                {
                    string _type = node.Attributes["DataType"].Value;

                    // DataType must be a type name that Type.GetType can resolve, such as
                    // System.Double. With no DataType attribute, or an empty one, the column stays
                    // string.
                    if (!string.IsNullOrEmpty(_type)) type = Type.GetType(_type);
                }

                // A missing IsChannel attribute counts as a shared column. The test is
                // case-insensitive, so "True" and "TRUE" both count as channel columns.
                if (IsChannel == null) IsChannel = "false";
                // For example, <Temp IsChannel="true" DataType="System.Double"/> gives the double
                // columns I-Temp and II-Temp, while <Time/> gives a single string column named
                // Time.
                if (IsChannel.ToUpper() == "TRUE")
                {
                    //Kanal Kolonu ekleniyorsa : I-, II-
                    foreach (string chn in new string[] { "I-", "II-" })
                    {
                        // A channel measurement gives two columns, I-Name and II-Name. Repeated
                        // element names are added once, and the first DataType wins.
                        if (!dt.Columns.Contains(chn + node.Name))
                        {
                            dt.Columns.Add(chn + node.Name, type);
                        }
                    }
                }
                else
                {
                    // A shared name never collides with a channel column of the same element name,
                    // since channel columns carry the I- or II- prefix.
                    if (!dt.Columns.Contains(node.Name))
                    {
                        dt.Columns.Add(node.Name, type);
                    }
                }

            }
            return dt;
        }

        /// <summary>
        /// The list lives on the instance and is never cleared, so a second call to GetGridColumns
        /// on the same object appends a second set of columns after the first.
        /// </summary>
        private ObservableCollection<DataGridTextColumnEx> _DataGridExColumns = new ObservableCollection<DataGridTextColumnEx>();

        /// <summary>
        /// Xml'den DataGrid header column olusturma.
        /// </summary>
        /// <param name="dataLayoutXml">Xml URL</param>
        /// <returns>DataGrid column'ların listesi</returns>
        public ObservableCollection<DataGridTextColumnEx> GetGridColumns(string dataLayoutXml)
        {

            XmlDataProvider provider = new XmlDataProvider();
            XmlDocument xDoc = new XmlDocument();
            StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(dataLayoutXml));
            xDoc.Load(reader);
            provider.Document = xDoc;
            DataTable dt = new DataTable();

            provider.InitialLoad();
            provider.Refresh();


            foreach (string channel in new string[] { "I", "II", null })
            {

                foreach (XmlNode node in XmlHelper.SelectNodes(provider.Document, "/LoggerData/Meas/*"))
                {
                    string Header = XmlHelper.GetAttribute(node, "Header");
                    string Unit = XmlHelper.GetAttribute(node, "Unit");
                    string IsChannel = XmlHelper.GetAttribute(node, "IsChannel");
                    string HeaderStyle = XmlHelper.GetAttribute(node, "HeaderStyle");
                    string Binding = XmlHelper.GetAttribute(node, "Binding");
                    string ExcelFormat = XmlHelper.GetAttribute(node, "ExcelFormat");
                    string CellStyle = XmlHelper.GetAttribute(node, "CellStyle");
                    string Converter = XmlHelper.GetAttribute(node, "Converter");
                    string ConverterParameter = XmlHelper.GetAttribute(node, "ConverterParameter");
                    string StringFormat = XmlHelper.GetAttribute(node, "StringFormat");
                    string DefaultVisibility = XmlHelper.GetAttribute(node, "DefaultVisibility");
                    string Column = XmlHelper.GetAttribute(node, "Column");

                    // DefaultVisibility is compared case-sensitively, so "hidden" is not
                    // recognised.
                    Visibility VisibilityEx = Visibility.Visible;
                    // A value other than these three keeps the column Visible.
                    switch (DefaultVisibility)
                    {
                        case "Visible":
                            VisibilityEx = Visibility.Visible;
                            break;
                        case "Hidden":
                            VisibilityEx = Visibility.Hidden;
                            break;
                        case "Collapsed":
                            VisibilityEx = Visibility.Collapsed;
                            break;
                    }


                    // An empty Unit becomes null, so the column shows no unit.
                    if (Unit == "") Unit = null;
                    if (channel != null && IsChannel.ToUpper() == "TRUE")
                    {
                        //Kanal Kolonu ekleniyorsa : I-, II-
                        DataGridTextColumnEx _DataGridTextColumnEx = null;
                        // A Converter value other than the empty string selects the
                        // ColumnHeaderWithConverter template. The binding path joins channel and
                        // Binding, so channel "II" with Binding "Temp" binds to the "II-Temp"
                        // column that GetDataTable creates for element Temp. A converter or style
                        // name with no matching resource leaves that property null, because
                        // TryFindResource returns null when nothing is found.
                        _DataGridTextColumnEx = new DataGridTextColumnEx()
                        {
                            Title = Header,
                            Channel = channel,
                            Unit = Unit,
                            HeaderTemplate = Converter != "" ? (dg.TryFindResource("ColumnHeaderWithConverter") as DataTemplate) : (dg.TryFindResource("ColumnHeader") as DataTemplate),
                            IsReadOnly = true,
                            Binding = new Binding(channel + "-" + Binding)
                            {
                                StringFormat = StringFormat,
                                Converter = dg.TryFindResource(Converter) as IValueConverter,
                                ConverterParameter = ConverterParameter
                            },
                            CellStyle = dg.TryFindResource(CellStyle) as Style,
                            ExcelFormat = ExcelFormat,
                            DefaultVisibility = VisibilityEx
                        };

                        // The column is its own header, so the header template gets the column as
                        // its data context and can read Title, Unit and Channel from it.
                        _DataGridTextColumnEx.Header = _DataGridTextColumnEx;

                        // Channel columns are always appended, never inserted at a position.
                        _DataGridExColumns.Add(_DataGridTextColumnEx);


                    }
                    else if (channel == null && IsChannel.ToUpper() != "TRUE")
                    {
                        // Shared columns bind to the Binding attribute as given, without any
                        // channel prefix.
                        DataGridTextColumnEx _DataGridTextColumnEx = null;

                        _DataGridTextColumnEx = new DataGridTextColumnEx()
                        {
                            Title = Header,
                            Channel = null,
                            Unit = Unit,
                            HeaderTemplate = Converter != "" ? (dg.TryFindResource("ColumnHeaderWithConverter") as DataTemplate) : (dg.TryFindResource("ColumnHeader") as DataTemplate),
                            IsReadOnly = true,
                            Binding = new Binding(Binding)
                            {
                                StringFormat = StringFormat,
                                Converter = dg.TryFindResource(Converter) as IValueConverter,
                                ConverterParameter = ConverterParameter
                            },
                            CellStyle = dg.TryFindResource(CellStyle) as Style,
                            ExcelFormat = ExcelFormat,
                            DefaultVisibility = VisibilityEx
                        };

                        _DataGridTextColumnEx.Header = _DataGridTextColumnEx;
                        if (!String.IsNullOrEmpty(Column))
                        {
                            /// Eğer belirtilen sıraya bir degeri yerlestirmek istersek
                            _DataGridExColumns.Insert(Int32.Parse(Column), _DataGridTextColumnEx);
                        }
                        else
                        {
                            _DataGridExColumns.Add(_DataGridTextColumnEx);
                        }

                    }
                }
            }

            // The caller gets the field itself, so later calls on the same instance change a
            // collection the caller already holds.
            return _DataGridExColumns;
        }

        // DataGrid'e resource'lardan ulasmak için kullanıldı
        static System.Windows.Controls.DataGrid dg = new System.Windows.Controls.DataGrid();

        // DiagramGrid'e resource'lardan ulasmak için kullanıldı.
        static TimingDiagram tg = new TimingDiagram();

        /// <summary>
        /// Xml'den TimingDiagram olusturma.
        /// </summary>
        /// <param name="dataLayoutXml">Xml URL</param>
        /// <returns>TimingDiagram'lar'ın listesi</returns>
        public ObservableCollection<TimingDiagram> GetDiagrams(string dataLayoutXml)
        {

            XmlDataProvider provider = new XmlDataProvider();
            XmlDocument xDoc = new XmlDocument();
            StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(dataLayoutXml));
            xDoc.Load(reader);
            provider.Document = xDoc;
            DataTable dt = new DataTable();

            provider.InitialLoad();
            provider.Refresh();

            ObservableCollection<TimingDiagram> TimingDiagrams = new ObservableCollection<TimingDiagram>();

            foreach (string channel in new string[] { "I", "II" })
            {

                foreach (XmlNode node in XmlHelper.SelectNodes(provider.Document, "/LoggerData/Meas/*"))
                {
                    string IsDiagram = XmlHelper.GetAttribute(node, "IsDiagram");

                    // The IsDiagram test is case-insensitive. An absent or empty value means the
                    // node gets no diagram.
                    if (!string.IsNullOrEmpty(IsDiagram) && IsDiagram.ToUpper() == "TRUE")
                    {
                        Type type = typeof(string);

                        string Header = XmlHelper.GetAttribute(node, "Header");
                        string Unit = XmlHelper.GetAttribute(node, "Unit");
                        string Foreground = XmlHelper.GetAttribute(node, "Foreground");
                        string Format = XmlHelper.GetAttribute(node, "Format");
                        string Minimum = XmlHelper.GetAttribute(node, "Minimum");
                        string Maximum = XmlHelper.GetAttribute(node, "Maximum");
                        string Span = XmlHelper.GetAttribute(node, "Span");
                        string Binding = XmlHelper.GetAttribute(node, "Binding");
                        string Converter = XmlHelper.GetAttribute(node, "Converter");
                        string ConverterParameter = XmlHelper.GetAttribute(node, "ConverterParameter");
                        TimingDiagram timingDiagram = new TimingDiagram
                        {
                            Identifier = "PcLogger" + Binding + "Diagram",
                            Channel = channel,
                            Label = Header,
                            Unit = Unit,
                            Foreground = tg.TryFindResource(Foreground) as Brush,
                            Format = Format,
                            IsEnabled = false,
                            ValueY = channel + "-" + Binding,
                            Converter = dg.TryFindResource(Converter) as IValueConverter,
                            ConverterParameter = ConverterParameter,
                            Maximum = double.Parse(Maximum, System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag("en-US")),
                            Minimum = double.Parse(Minimum, System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag("en-US")),
                            Span = double.Parse(Span, System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"))
                        };

                        // This is called after all properties are set, so that Unit and Label are
                        // already in place.
                        timingDiagram.InitializeUnitAndLabel();
                        // Each diagram starts disabled (IsEnabled is false).
                        TimingDiagrams.Add(timingDiagram);
                    }
                }
            }

            // Unlike the grid columns, this collection is new on every call.
            return TimingDiagrams;
        }
    }
}
