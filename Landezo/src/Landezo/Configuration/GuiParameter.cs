/*
 * A plain holder for the string settings of one GUI parameter entry (ids, source, range, callback,
 * type, visibility and enabling); the setters are internal, so only code in this assembly fills
 * it.
 */
using DORRIRIO.KeyModul;

using Landezo.Controls;
using Landezo.BindingConverter;
using Landezo.Models;
using Landezo.Utils;
using System;
using System.Windows;
using xGenerator;

namespace Landezo.Configuration
{
    public class GuiParameter
    {
        public GuiParameter()
        {
        }

        public string ObjId { get; internal set; }

        public string ParamId { get; internal set; }

        public string Source { get; internal set; }

        public string Range { get; internal set; }

        public string Callback { get; internal set; }

        public string Type { get; internal set; }

        public string Attribute { get; internal set; }

        public string IsEnabled { get; internal set; }

        public string IsVisible { get; internal set; }

        public bool IsParameter { get; internal set; }
    }
}
