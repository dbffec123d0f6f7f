// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Windows and Windows.Data): the palette set
// keeps its tabs without showing them; the colour dialog is Windows Forms' own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows {
    [Flags]
    public enum DockSides { Left = 1, Right = 2 }
    public enum PaletteSetTitleBarLocation { Left, Right }

    public class PaletteSet {
        internal readonly List<string> Tabs = new List<string>();
        public PaletteSet(string name) { }
        public bool Visible { get; set; }
        public System.Drawing.Size Size { get; set; }
        public PaletteSetTitleBarLocation TitleBarLocation { get; set; }
        public DockSides DockEnabled { get; set; }

        public void SetSize(System.Drawing.Size size) { Size = size; }
        public void AddVisual(string name, System.Windows.Media.Visual control) { Tabs.Add(name); }
    }

    public class ColorDialog {
        [Flags]
        public enum ColorTabs { ACITab = 1, TrueColorTab = 2, ColorBookTab = 4 }

        public Colors.Color Color { get; private set; }
        /// <summary>
        /// The tab choice is ignored here, while AutoCAD's colour dialog shows only the tabs asked
        /// for.
        /// </summary>
        public void SetDialogTabs(ColorTabs tabs) { }

        public DialogResult ShowDialog() {
            using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog()) {
                DialogResult result = dialog.ShowDialog();
                Color = Colors.Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
                return result;
            }
        }
    }
}

namespace Autodesk.AutoCAD.Windows.Data {
    public class HatchRibbonItem {
        internal HatchRibbonItem(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() { return Name; }
    }

    /// <summary>The predefined hatch patterns; Hatch.SetHatchPattern takes these names.</summary>
    public class HatchPatterns {
        internal static readonly string[] Names = { "SOLID", "ANGLE", "ANSI31", "ANSI37", "BRICK", "CROSS", "DOTS", "GRASS", "HEX", "LINE", "NET", "NET3", "SQUARE", "ZIGZAG" };
        public static HatchPatterns Instance { get; } = new HatchPatterns();
        public IList<HatchRibbonItem> AllPatterns { get; } = Names.Select(n => new HatchRibbonItem(n)).ToList();
    }
}
