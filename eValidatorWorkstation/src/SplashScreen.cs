using System.Drawing;
using System.Windows.Forms;

namespace SplashScreen
{
    /// <summary>
    /// The picture shown while the workstation starts, until the main window or a start-up
    /// message closes it.
    /// </summary>
    public class SplashScreen : Form
    {
        private static SplashScreen _form;

        public SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Image picture = eValidatorWorkstation.Properties.Resources.splash;
            ClientSize = picture.Size;
            Controls.Add(new Label { Text = "ZALVAVIA eValidator", AutoSize = true, BackColor = Color.White, Location = new Point(12, 12) });
            Controls.Add(new PictureBox { Image = picture, Dock = DockStyle.Fill });
        }

        public static void ShowSplashScreen()
        {
            if (_form != null)
                return;
            _form = new SplashScreen();
            _form.Show();
            _form.Refresh();
        }

        /// <summary>
        /// Closes the splash screen if it is shown.
        /// </summary>
        public static void CloseForm()
        {
            if (_form == null)
                return;
            _form.Close();
            _form = null;
        }
    }
}
