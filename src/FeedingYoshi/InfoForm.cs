/*
 * Shows the player-name dialog that Form1 opens on the first run. The box is filled from the name
 * stored under Software\FeedingYoshi, and Close writes it back when it is not empty. A Debug menu
 * writes or clears profile values in the same key, and keystrokes in the box are filtered as they
 * are typed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace FeedingYoshi
{
	/// <summary>
	/// Summary description for InfoForm.
	/// </summary>
	public class InfoForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private System.Windows.Forms.MenuItem quitMenuItem;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.Label outputLabel;
		private System.Windows.Forms.MenuItem versionMenuItem;
		private System.Windows.Forms.MenuItem linkMenuItem;
		private System.Windows.Forms.TextBox usernameTextBox;
		private System.Windows.Forms.Label label1;

		public InfoForm()
		{
			// Any failure while building the form or reading the registry is swallowed, leaving
			// the name box as built.
			try
			{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey( "\\Software\\" + Form1.APP_NAME );
			string username = (string)rk.GetValue("name", "");
			rk.Close();
			usernameTextBox.Text = username;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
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
		
			this.MinimizeBox = false;
			this.Text = "Information";
			this.quitMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.outputLabel = new System.Windows.Forms.Label();
			this.versionMenuItem = new System.Windows.Forms.MenuItem();
			this.linkMenuItem = new System.Windows.Forms.MenuItem();
			
			this.usernameTextBox = new System.Windows.Forms.TextBox();
			this.usernameTextBox.KeyPress += new KeyPressEventHandler(usernameTextBox_KeyPress);


	
			// 
			// mainMenu1
			// 
			MenuItem[] menuItems = new MenuItem[2];
			menuItems[0] = this.quitMenuItem;
			menuItems[1] = this.menuItem1;
			this.Menu = new System.Windows.Forms.MainMenu(menuItems);

			// 
			// quitMenuItem
			// 
			this.quitMenuItem.Text = "Close";
			this.quitMenuItem.Click += new System.EventHandler(this.quitMenuItem_Click);
			// 
			// menuItem1
			// 
			MenuItem[] menuItems2 = new MenuItem[2];
			menuItems2[0] = this.menuItem2;
			menuItems2[1] = menuItem3;
			this.menuItem1.MenuItems.AddRange(menuItems2);
			this.menuItem1.Text = "Debug";
			// 
			// menuItem2
			// 			
			this.menuItem2.Text = "Set Values";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem3
			// 			
			this.menuItem3.Text = "Clear Values";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);

			MenuItem[] menuItems4 = new MenuItem[2];
			menuItems4[0] = this.versionMenuItem;
			menuItems4[1] = this.linkMenuItem;
			this.menuItem4.MenuItems.AddRange(menuItems4);
			this.menuItem4.Text = "About";
			
			this.versionMenuItem.Text = "V1.0.2016.16512";
			this.versionMenuItem.Click += new System.EventHandler(this.versionMenuItem_Click);
			this.linkMenuItem.Text = "www.fruitfeed.example";
			this.linkMenuItem.Click += new EventHandler(linkMenuItem_Click);


			label1 = new Label();
			label1.Location = new System.Drawing.Point(0, 16);
			label1.Size = new System.Drawing.Size(80, 20);
			label1.Text = "Username ";

			this.usernameTextBox.Location = new System.Drawing.Point(80, 16);
			this.usernameTextBox.Size = new System.Drawing.Size(160, 20);
			this.usernameTextBox.Text = "";	
		
			
			this.Controls.Add( label1 );
						
			this.Controls.Add(this.usernameTextBox);
			
			this.outputLabel.Location = new System.Drawing.Point(0, 0);
			this.outputLabel.Text = "...";
			this.outputLabel.Size = new System.Drawing.Size(240, 20);
			this.Controls.Add(this.outputLabel); 

		}

		#endregion
		private void quitMenuItem_Click(object sender, System.EventArgs e)
		{
			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey( "\\Software\\" + Form1.APP_NAME );
			// An empty box keeps the stored name, so Form1's default of YoshiPlayer remains.
			if(this.usernameTextBox.Text != "")
				rk.SetValue("name", this.usernameTextBox.Text );
			this.Close();
			rk.Close();
		}

		/// <summary>
		/// Debug: stores the device ID, the typed name and fixed profile values. Unlike Close, it
		/// writes the name even when the box is empty.
		/// </summary>
		private void menuItem2_Click(object sender, System.EventArgs e)
		{
		
			OpenNETCF.Win32.RegistryKey reg = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + Form1.APP_NAME + "\\");
			
			string device_id = OpenNETCF.Win32.Core.GetDeviceID();
			
			reg.SetValue( "device_id", device_id);
			
			reg.SetValue( "name", this.usernameTextBox.Text );
			
			reg.SetValue( "fname", "Sam Example" );
			
			reg.SetValue( "lname", "Example" );
			
			reg.SetValue( "teamname", "Team Snorlax"  );


			reg.Close();
			outputLabel.Text = "Values Set";

			

		}
	
		/// <summary>
		/// Clears the same values as Set Values except name, which is left as it is.
		/// </summary>
		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			OpenNETCF.Win32.RegistryKey reg = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + Form1.APP_NAME + "\\");

			reg.SetValue( "device_id", "");
			
			reg.SetValue( "fname", "" );
			
			reg.SetValue( "lname", "" );
			
			reg.SetValue( "teamname", "" );

			reg.Close();
			outputLabel.Text = "Values Cleared";

		}

		private void versionMenuItem_Click(object sender, System.EventArgs e)
		{
		}

		private void linkMenuItem_Click(object sender, EventArgs e)
		{
			OpenNETCF.Diagnostics.Process.Start("CommandPrompt", "/C iexplore http://www.fruitfeed.example");
		}

		/// <summary>
		/// Backspace always passes. Any other key is run through OpenNETCF.Convert.ToBinary, and if
		/// that throws the key is replaced with character 0.
		/// </summary>
		private void usernameTextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if(e.KeyChar=='\b')
				return;
			try
			{
				OpenNETCF.Convert.ToBinary( e.KeyChar.ToString() );
			}
			catch
			{
				e.KeyChar=(char)0;				
			}
		}

	}
}
