using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Management;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.VisualBasic;

namespace SmartLabelManager
{
    // Label element types
    public enum LabelElementType
    {
        Text,
        Barcode,
        Line,
        Image,
        Rectangle,
        DateTime
    }
}
