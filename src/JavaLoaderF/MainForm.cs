/*
 * Opens the loader window and, the first time it is shown, starts the render and logic loops on
 * two threads kept in Logic.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace JavaLoaderF
{
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Both threads are background threads, so they do not keep the process alive once the
            // window closes.
            Logic.render = new Thread(Logic.RenderCode) { IsBackground = true };
            Logic.logic = new Thread(Logic.LogicCode) { IsBackground = true };
            Logic.render.Start();
            Logic.logic.Start();
        }
    }
}
