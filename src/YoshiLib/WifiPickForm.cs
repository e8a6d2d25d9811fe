/*
 * Dialog that lists adapter names in a combo box and keeps the selected one in chosenAdapter,
 * which the caller reads after the form closes. The first adapter is preselected, and each
 * selection change overwrites the field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace YoshiLib
{
	public class WifiPickForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button1;
	
		public string chosenAdapter;

		private string[] adapters;

		public WifiPickForm(string[] adapters)
		{
			this.adapters = adapters;
			InitializeComponent();
			foreach (string s in adapters) {
				comboBox1.Items.Add(s);
			}
			// The array must have at least one entry; an empty one throws here.
			this.chosenAdapter = adapters[0];
			this.comboBox1.SelectedIndex = 0;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			// 
			// comboBox1
			// 
			this.comboBox1.Location = new System.Drawing.Point(8, 80);
			this.comboBox1.Size = new System.Drawing.Size(224, 21);
			this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Size = new System.Drawing.Size(152, 48);
			this.label1.Text = "Multiple wifi adapters found... please pick one to use";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(80, 160);
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// WifiPickForm
			
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboBox1);
			this.Text = "Choose Adaptor";
		}

		private void comboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.chosenAdapter = (string) this.comboBox1.SelectedItem;
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
