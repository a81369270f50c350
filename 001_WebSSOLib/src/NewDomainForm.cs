/*
 * Dialog that collects a domain name, an exact-host flag and notes, which callers set and read
 * through properties. Done and Cancel both disable every input and close the form, but Cancel also
 * sets a flag that makes the domain and notes getters return empty strings.
 */
using System;
using System.Web;
using System.Windows.Forms;

namespace WebSSOLib
{
	internal partial class NewDomainForm : Form
	{

		public NewDomainForm()
		{
			cancelpressed = false;
			InitializeComponent();
		}
		public string domainname
		{
			get
			{
				if (domainbox.Text is null)
					domainbox.Text = "";

				string tstr;
				// After Cancel the typed text is ignored; otherwise " Example.COM " yields
				// "example.com".
				if (cancelpressed)
					tstr = "";
				else
					tstr = domainbox.Text.Trim().ToLower();
				return tstr;
			}

			set
			{
				if (value is null)
					value = "";
				domainbox.Text = value.Trim().ToLower();
			}
		}

		public bool doexacthost
		{
			get
			{
				// Unlike the text properties, this returns the checkbox state even after Cancel.
				return exacthost.Checked;
			}

			set
			{
				exacthost.Checked = value;
			}
		}

		public string domainnotes
		{
			get
			{
				if (domainnotesbox.Text is null)
					domainnotesbox.Text = "";

				string tstr;
				if (cancelpressed)
					tstr = "";
				else
					tstr = domainnotesbox.Text.Trim();
				return tstr;
			}

			set
			{
				if (value is null)
					value = "";
				domainnotesbox.Text = value.Trim();
			}
		}

			private void DoneButton_Click(object sender, EventArgs e)
		{
			DoneButton.Enabled = false;
			Cancel_Button.Enabled = false;
			domainnotesbox.Enabled = false;
			exacthost.Enabled = false;
			domainbox.Enabled = false;
			Close();
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			// Set before Close so getters read after closing see the cancel.
			cancelpressed = true;
			DoneButton.Enabled = false;
			Cancel_Button.Enabled = false;
			domainnotesbox.Enabled = false;
			exacthost.Enabled = false;
			domainbox.Enabled = false;
			Close();
		}

		private bool cancelpressed;
	}
}
