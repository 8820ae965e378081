/*
 * A Windows Forms dialog for picking a country and a city, returned through the public Region
 * field as "city,country". On load it asks before using the data connection, fills the country
 * list from cfg\countries.xml under AppPath, and preselects the country named in any incoming
 * Region. Choosing a country downloads that country's city list over HTTP and parses the text
 * reply by hand; an empty list swaps the city combo for a free-text box. AppPath and Region must
 * be set before the form loads, because both are read then. OK writes Region and closes; Cancel
 * only closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Xml;
using System.IO;

namespace FECommandProvider
{
	public class RegionInfoSelect : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox CboCountry;
        private System.Windows.Forms.ComboBox CboCity;
        private System.Windows.Forms.Button BtnSave;
        private System.Windows.Forms.Button BtnCancel;
        private System.Windows.Forms.TextBox TxtCity;
        /// <summary>
        /// Folder that holds the cfg subfolder; countries.xml and location.xml are both read
        /// relative to it.
        /// </summary>
        public string AppPath;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) 
            { 
                components.Dispose(); 
            }
            base.Dispose( disposing );
        }

		/// <summary>
		/// TxtCity sits almost exactly over CboCity, and the download handler keeps only one of the
		/// two visible at a time.
		/// </summary>
		private void InitializeComponent()
		{
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.CboCountry = new System.Windows.Forms.ComboBox();
            this.CboCity = new System.Windows.Forms.ComboBox();
            this.BtnSave = new System.Windows.Forms.Button();
            this.BtnCancel = new System.Windows.Forms.Button();
            this.TxtCity = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 20);
            this.label1.Text = "Country";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 63);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 20);
            this.label2.Text = "City";
            // 
            // CboCountry
            // 
            this.CboCountry.Location = new System.Drawing.Point(12, 37);
            this.CboCountry.Name = "CboCountry";
            this.CboCountry.Size = new System.Drawing.Size(214, 22);
            this.CboCountry.TabIndex = 3;
            this.CboCountry.SelectedIndexChanged += new System.EventHandler(this.CboCountry_SelectedIndexChanged);
            // 
            // CboCity
            // 
            this.CboCity.Location = new System.Drawing.Point(12, 86);
            this.CboCity.Name = "CboCity";
            this.CboCity.Size = new System.Drawing.Size(214, 22);
            this.CboCity.TabIndex = 4;
            // 
            // BtnSave
            // 
            this.BtnSave.Location = new System.Drawing.Point(79, 217);
            this.BtnSave.Name = "BtnSave";
            this.BtnSave.Size = new System.Drawing.Size(76, 25);
            this.BtnSave.TabIndex = 8;
            this.BtnSave.Text = "OK";
            this.BtnSave.Click += new System.EventHandler(this.BtnSave_Click);
            // 
            // BtnCancel
            // 
            this.BtnCancel.Location = new System.Drawing.Point(161, 217);
            this.BtnCancel.Name = "BtnCancel";
            this.BtnCancel.Size = new System.Drawing.Size(76, 25);
            this.BtnCancel.TabIndex = 9;
            this.BtnCancel.Text = "Cancel";
            this.BtnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // TxtCity
            // 
            this.TxtCity.Location = new System.Drawing.Point(13, 87);
            this.TxtCity.Name = "TxtCity";
            this.TxtCity.Size = new System.Drawing.Size(213, 21);
            this.TxtCity.TabIndex = 13;
            this.TxtCity.Visible = false;
            // 
            // RegionInfoSelect
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.TxtCity);
            this.Controls.Add(this.BtnCancel);
            this.Controls.Add(this.BtnSave);
            this.Controls.Add(this.CboCity);
            this.Controls.Add(this.CboCountry);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Menu = this.mainMenu1;
            this.Name = "RegionInfoSelect";
            this.Text = "Region Select";
            this.Load += new System.EventHandler(this.RegionInfoSelect_Load);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Read on load to preselect the country (its second comma-separated part) and after each
        /// download to preselect the city (its first part); overwritten only by a successful OK.
        /// </summary>
        public String Region = "";

        public RegionInfoSelect()
		{
            InitializeComponent();
		}

        private void RegionInfoSelect_Load(object sender, EventArgs e)
        {
            XmlTextReader countries = null;
            String CurrentName = null;
            String CurrentValue = null;

            // Answering No closes the form before any list is filled, so Region keeps its incoming
            // value.
            if (MessageBox.Show("This will use a Data Connection to download city information, do you want to continue?", "GPRS", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.No)
            {
                Close();
                return;
            }
            
            try
            {
                // Placeholder at index 0 with an empty Value; the country change handler ignores
                // index 0, and BtnSave_Click refuses it.
                BelteNo.ListItem li;
                li = new BelteNo.ListItem();
                li.Value = "";
                li.Text = "- Select Country -";

                CboCountry.Items.Add(li);
                countries = new XmlTextReader(AppPath + "\\cfg\\countries.xml");
                while (countries.Read())
                {
                    if (countries.EOF)
                        break;
                    // Each option element becomes one entry: its value attribute is later appended
                    // to the city URL, and its text is what is shown and matched against Region.
                    if (countries.Name == "option" && countries.NodeType == XmlNodeType.Element)
                    {
                        li = new BelteNo.ListItem();
                        countries.MoveToAttribute("value");
                        CurrentValue = countries.Value;
                        // Moves from the attribute back to the element so its text can be read;
                        // ReadElementContentAsString then advances past the end tag.
                        countries.MoveToContent();
                        CurrentName = countries.ReadElementContentAsString();

                        li.Text = CurrentName;
                        li.Value = CurrentValue;

                        CboCountry.Items.Add(li);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (countries != null)
                    countries.Close();
                countries = null;
            }
            if ((Region == null) || (Region == ""))
            {
                // This raises SelectedIndexChanged, which returns at once for the placeholder, so
                // no download happens.
                CboCountry.SelectedIndex = 0;
            }
            else
            {
                string cou = Region.Split(',')[1];
                int j = 0;

                // Every matching entry sets the index, so the last match wins, and each change of
                // index triggers a city download.
                foreach (BelteNo.ListItem item in CboCountry.Items)
                {
                    if (item.Text == cou)
                    {
                        CboCountry.SelectedIndex = j;
                    }
                    j++;
                }
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Index 0 is the "- Select Country -" placeholder added before the file entries, and -1
            // is no country.
            if (CboCountry.SelectedIndex <= 0)
            {
                MessageBox.Show("Select a Country");
                return;
            }
            // TxtCity is visible only after a download returned an empty city list for the chosen
            // country.
            if (TxtCity.Visible)
            {
                if (TxtCity.Text.Trim() == "")
                {
                    MessageBox.Show("City is invalid");
                    return;
                }
                Region = TxtCity.Text + "," + CboCountry.SelectedItem.ToString();
            }
            else if (CboCity.SelectedItem == null)
            {
                MessageBox.Show("City is invalid");
                return;
            }
            else
                Region = CboCity.SelectedItem.ToString() + "," + CboCountry.SelectedItem.ToString();
            Close();
        }

        private void CboCountry_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (CboCountry.SelectedIndex == 0)
                return;

            WebRequest wr = null;
            WebResponse response = null;
            // cfg\location.xml may point the city list elsewhere with its CitiesUrl key.
            String source = BelteNo.Config.ConfigProvider.GetConfig(AppPath + "\\cfg\\location.xml", "CitiesUrl");
            // An empty config value falls back to the default URL; the country's Value is appended
            // directly to whichever URL is used.
            if (source == "")
                source = "http://www.google.com//ig/cities?ver=1&country=";
            String target = source + ((BelteNo.ListItem)CboCountry.SelectedItem).Value;
            try
            {
                // Cleared first so a failed download leaves no cities from the previous country.
                CboCity.Items.Clear();
                wr = WebRequest.Create(target);
                wr.Proxy.Credentials = CredentialCache.DefaultCredentials;

                response = wr.GetResponse();

                Stream resStream = response.GetResponseStream();
                StreamReader readStream = new StreamReader(resStream);
                String code = readStream.ReadToEnd();
                // "{code: " is seven characters, so index 7 is the opening quote and index 8 the
                // first character of the code; a quote there means an empty code.
                if (code.IndexOf("{code: ") == 0)
                {
                    if (code[8] == '\"')
                    {
                        MessageBox.Show("Invalid country code.");
                    }
                    else
                    {
                        // Only an exact match with an empty cities array switches to free-text
                        // entry.
                        if (code == "{code: \"" + ((BelteNo.ListItem)CboCountry.SelectedItem).Value + "\",cities: []}")
                        {
                            TxtCity.Visible = true;
                            CboCity.Visible = false;
                            
                        }
                        else
                        {
                            TxtCity.Visible = false;
                            CboCity.Visible = true;
                            // Drops everything up to the first '[' and splits on commas; only
                            // pieces starting with '{' give a name, keeping all but the first
                            // eight characters and the last one. For a 15-character piece,
                            // characters 8 to 13 are kept.
                            code = code.Substring(code.IndexOf('[') + 1);
                            string[] arrCity = code.Split(',');
                            BelteNo.ListItem li;
                            foreach (string city in arrCity)
                            {
                                if (city[0] == '{')
                                {
                                    li = new BelteNo.ListItem();
                                    li.Value = li.Text = city.Substring(8, city.Length - 9);
                                    CboCity.Items.Add(li);
                                }
                            }
                            // The first city is the default; the Region match below may replace
                            // it.
                            CboCity.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Wrong server response!");
                }
                if (Region != null && Region != "") {
                    // Plus signs become spaces so that a stored city name written with '+' still
                    // matches the listed text.
                    string cit = Region.Split(',')[0].Replace('+',' ');
                    int j = 0;

                    foreach (BelteNo.ListItem item in CboCity.Items)
                    {
                        if (item.Text == cit)
                        {
                            CboCity.SelectedIndex = j;
                        }
                        j++;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // Closed even after an error, which also releases the response stream read above.
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Leaves Region unchanged.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
	}
}
