/*
 * A DataGrid text column that carries extra metadata (format, unit, channel, title) and, when its
 * binding uses UnitConverter, swaps its identifier and unit key for the variant matching the
 * converter's current temperature and conductance settings. It also forwards changes of its
 * Visibility dependency property through a PropertyChanged event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Landezo.BindingConverter;
using System.Windows.Data;

namespace Landezo.Controls
{
    public class DataGridTextColumnEx : DataGridTextColumn
    {
        /// <summary>
        /// Raised only from OnPropertyChanged, when the Visibility dependency property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public string ExcelFormat { get; set; }


        public Visibility DefaultVisibility { get; set; }

        public string Unit { get; set; }

        public string Channel { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Derived from SortMemberPath; it returns that path unchanged unless the binding's
        /// converter is a UnitConverter and the path names a known unit-dependent value.
        /// </summary>
        public string Identifier
        {
            get
            {
                Binding b = this.Binding as Binding;
                if (b.Converter is UnitConverter)
                {
                    string sortPath = SortMemberPath;
                    // Replace removes every occurrence of the prefix. For example, with Channel
                    // "A", the path "A-TemperatureCelsius" becomes "TemperatureCelsius", which
                    // gives "A-TemperatureF" when Fahrenheit is active.
                    sortPath = sortPath.Replace(Channel + "-", "");
                    switch (sortPath)
                    {
                        case "TemperatureCelsius":
                            if (UnitConverter.IsTemperatureUnitFahrenheit)
                                return Channel + "-TemperatureF";
                            else
                                return Channel + "-TemperatureC";

                        case "CondConductance":
                        // Both conductance paths map to the same pair of identifiers, chosen by
                        // the conductance unit setting.
                        case "CondConductanceTk":
                            if (UnitConverter.IsConductanceCm)
                                return Channel + "-CondConductance_CM";
                            else
                                return Channel + "-CondConductance_M";

                        default:
                            break;
                    }
                }

                return SortMemberPath;
            }
        }

        /// <summary>
        /// Like Identifier, but it maps the stored Unit key, for example "LIA_UNIT_DEG_C" to
        /// "LIA_UNIT_DEG_F" under Fahrenheit.
        /// </summary>
        public string UnitKey
        {
            get
            {
                Binding b = this.Binding as Binding;
                if (b.Converter is UnitConverter)
                {
                    switch (Unit)
                    {
                        case "LIA_UNIT_DEG_C":
                            if (UnitConverter.IsTemperatureUnitFahrenheit)
                                return "LIA_UNIT_DEG_F";
                            else
                                return "LIA_UNIT_DEG_C";
                        case "LIA_UNIT_US_CM":
                            if (UnitConverter.IsConductanceCm)
                                return "LIA_UNIT_US_CM";
                            else
                                return "LIA_UNIT_US_M";
                        default:
                            break;
                    }
                }

                return Unit;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The base handling runs first; the event then fires only for Visibility changes.
            if (e.Property == VisibilityProperty)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("Visibilty"));
            }
        }
    }
}
