/*
 * A borderless form kept out of the taskbar that shrinks itself to zero size on Load, so showing
 * it leaves nothing visible on screen.
 */
using System;
using System.Windows.Forms;

namespace SetupTool.Helpers
{
    public class InvisibleForm : Form
    {
        public InvisibleForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.InvisibleForm_Load);
        }

        private void InvisibleForm_Load(object sender, EventArgs e)
        {
            this.Size = new System.Drawing.Size(0, 0);
        }
    }
}
