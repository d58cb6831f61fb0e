/*
 * Builds a fixed-size status window that lists the six plugin names. Next to each name is a
 * 16-pixel LED image, chosen once, when the form is built, from
 * ValidationMessages.IsPluginInstalled.
 */
using System.Drawing;
using System.Windows.Forms;
using PortalPluginsManager.Messages;
using PortalPluginsManager.Properties;

namespace PortalPluginsManager
{
    /// <summary>
    /// Status window: one row a plugin, with a green LED when it is installed and a red one when
    /// it is not.
    /// </summary>
    public class PortalPluginForm : Form
    {
        private static readonly string[] plugins = { "mde", "morpho", "nitgen", "suprema", "print", "omnikey" };

        public PortalPluginForm()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 2;
            table.Dock = DockStyle.Fill;
            table.Padding = new Padding(10);
            // With two columns, the table puts each LED and its label on one row, in the order of
            // plugins.
            foreach (string plugin in plugins)
            {
                PictureBox led = new PictureBox();
                led.Size = new Size(16, 16);
                // The check runs only here, so the LEDs do not change while the window is open.
                led.Image = ValidationMessages.IsPluginInstalled(plugin) ? Resources.Status_LED_GREEN_A_16 : Resources.Status_LED_RED_A_16;
                Label label = new Label();
                label.AutoSize = true;
                label.Text = plugin;
                table.Controls.Add(led);
                table.Controls.Add(label);
            }
            Controls.Add(table);
            ClientSize = new Size(220, 190);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Icon = Resources.portal_ico;
            Name = "PortalPluginForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Portal Plugin Manager";
        }
    }
}
