/*
 * A WPF settings panel whose controls write directly into public static fields that other code
 * reads: the hatch switch, the hatch pattern name, _Osa and the color. The constructor fills the
 * combo box with AutoCAD's hatch pattern names, selects the first one, and then copies the initial
 * control state into the fields. Event handlers keep the fields in step with the controls. Because
 * the fields are static, the most recent change from any instance wins, and the defaults apply
 * until a panel is created.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;

using acAppNS = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Windows.Data;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Colors;

namespace NordaZo
{
    /// <summary>
    /// Interakční logika pro settings.xaml
    /// </summary>
    public partial class SettingsProVoz : System.Windows.Controls.UserControl
    {
        public static bool _hatch = false; 
        public static bool _Osa = false;  

        public static string _hType = "SOLID"; //hatch default pattern
        /// <summary>
        /// The color used until the user picks one in the color dialog.
        /// </summary>
        public static Autodesk.AutoCAD.Colors.Color _color = Autodesk.AutoCAD.Colors.Color.FromRgb(128, 0, 128);
        
        //Constructor
        public SettingsProVoz()
        {
            InitializeComponent();

            var patterns = HatchPatterns.Instance.AllPatterns;
            foreach (HatchRibbonItem item in patterns) comboBoxPatterns.Items.Add(item.ToString());
            // Requires at least one pattern. With an empty list, SelectedItem stays null and the
            // next line throws.
            comboBoxPatterns.SelectedIndex = 0;

            // An indeterminate (null) checkbox state counts as unchecked.
            _hatch = checkBox.IsChecked.HasValue ? (bool)checkBox.IsChecked : false;
            _hType = comboBoxPatterns.SelectedItem.ToString();
        }

        private void TxtColor_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Autodesk.AutoCAD.Windows.ColorDialog colorDialog = new Autodesk.AutoCAD.Windows.ColorDialog();
            colorDialog.SetDialogTabs(Autodesk.AutoCAD.Windows.ColorDialog.ColorTabs.ACITab | Autodesk.AutoCAD.Windows.ColorDialog.ColorTabs.TrueColorTab | Autodesk.AutoCAD.Windows.ColorDialog.ColorTabs.ColorBookTab);
            DialogResult result = colorDialog.ShowDialog();
            // Cancelling the dialog leaves both the swatch and _color unchanged.
            if (result != DialogResult.OK) return;

            Autodesk.AutoCAD.Colors.Color color = colorDialog.Color;
            // Copies each ARGB channel from the AutoCAD color's ColorValue into a WPF color for
            // the swatch background.
            System.Windows.Media.Color mediaColor = new System.Windows.Media.Color();
            mediaColor.A = color.ColorValue.A;
            mediaColor.R = color.ColorValue.R;
            mediaColor.B = color.ColorValue.B;
            mediaColor.G = color.ColorValue.G;
            txtColor.Background = new System.Windows.Media.SolidColorBrush(mediaColor);
            // Shows the color as R,G,B, for example 128,0,128.
            txtColor.Text = string.Format("{0},{1},{2}", mediaColor.R, mediaColor.G, mediaColor.B);

            // Stores the AutoCAD color object itself, so an index color or color-book selection is
            // kept, not just its RGB value.
            _color = color;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            _hatch = true;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            _hatch = false;
        }

        private void ComboBoxPatterns_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // If the selection is ever cleared, SelectedItem is null and this line throws.
            _hType = comboBoxPatterns.SelectedItem.ToString();
        }

        private void CheckOsa_Checked(object sender, RoutedEventArgs e)
        {
            _Osa = true;
        }

        private void CheckOsa_Unchecked(object sender, RoutedEventArgs e)
        {
            _Osa = false;
        }
    }
}
