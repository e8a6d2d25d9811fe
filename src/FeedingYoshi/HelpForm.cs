using System;
using System.Windows.Forms;

namespace FeedingYoshi
{
	/// <summary>
	/// Help window.
	/// </summary>
	public class HelpForm : System.Windows.Forms.Form
	{
	
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// InitializeComponent adds no controls, so this form opens with only its Help title and no
		/// content.
		/// </summary>
		public HelpForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				// components is never assigned in this class, so this only guards the null it
				// starts with.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// HelpForm
			// 
			this.MinimizeBox = false;
			this.Text = "Help";
			this.Load += new System.EventHandler(this.HelpForm_Load);

		}
		#endregion

		private void HelpForm_Load(object sender, System.EventArgs e)
		{
		
		}
	}
}
