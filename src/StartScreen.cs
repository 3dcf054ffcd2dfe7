/*
 * Splash window showing the StartScreen resource bitmap, centred, with no taskbar entry and no
 * dragging, and able to close itself after a fixed delay.
 */
using System;
using System.Threading;
using FSLib.Windows.Forms;

namespace UniversalPackageBuilder
{
    internal class StartScreen : PerPixelAlphaForm
    {
        #region Constructor

        public StartScreen()
        {
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.EnableDrag = false;
        }

        #endregion Constructor

        #region Properties

        public bool AutoClose
        {
            set
            {
                // Setting false starts nothing and does not cancel a timer started earlier.
                if (value)
                {
                    // A Windows Forms timer raises Tick on the UI thread, so Close can be called
                    // directly.
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                    t.Interval = 2500;
                    t.Tick += (s, e) =>
                        {
                            // Stopping first makes Tick fire once, closing the form 2500 ms after
                            // AutoClose is set.
                            t.Stop();
                            this.Close();
                        };
                    t.Start();
                }
            }
        }

        #endregion Properties

        #region Overridden Methods

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.FormBitmap = UniversalPackageBuilder.Properties.Resources.StartScreen;
        }

        #endregion Overridden Methods
    }
}
