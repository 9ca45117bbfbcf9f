using System;
using System.Windows.Forms;

namespace MatricesTutorial
{
	/// <summary>
	/// Shown by Racer.Main while Direct3D, the track and the car are set up.
	/// </summary>
	public class LoadingForm : System.Windows.Forms.Form
	{
		public LoadingForm()
		{
			this.Text = "Reality Racer 2";
			this.ClientSize = new System.Drawing.Size(240, 60);
			this.StartPosition = FormStartPosition.CenterScreen;
			Label label = new Label();
			label.Text = "Loading...";
			label.Dock = DockStyle.Fill;
			label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.Controls.Add(label);
		}
	}
}
