using System;
using System.Windows.Forms;
using PortalPluginsManager.Properties;

namespace PortalPluginsManager
{
    /// <summary>
    /// The tray icon's right-click menu.
    /// </summary>
    class ContextMenus
    {
        public ContextMenuStrip Create()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Configure", Resources.Configure, Configure_Click));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Exit", Resources.Cancel_B, Exit_Click));
            return menu;
        }

        /// <summary>
        /// Opens the tag reader's settings, kept under the same name the mde job reads them with.
        /// </summary>
        void Configure_Click(object sender, EventArgs e)
        {
            using (SerialCommDll.ConfigForm configForm = new SerialCommDll.ConfigForm("PortalPluginsManager"))
                configForm.ShowDialog();
        }

        void Exit_Click(object sender, EventArgs e)
        {
            ProcessIcon.CleanupAndExit();
        }
    }
}
