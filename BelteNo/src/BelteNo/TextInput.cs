/*
 * Modal prompt with a title label and one text box. ShowInput blocks in ShowDialog and returns the
 * typed text when Ok is chosen, or an empty string after Cancel.
 */
using System;
using System.Windows.Forms;

namespace BelteNo
{
  public class TextInput : System.Windows.Forms.Form
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.MenuItem MnuOk;
    private System.Windows.Forms.MenuItem MnuCancel;
    private System.Windows.Forms.TextBox TxtInput;
    private System.Windows.Forms.Label LblTitle;
    private string _Text = "";
    public TextInput()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    private void MnuOk_Click(object sender, EventArgs e)
    {
      // Only Ok copies the text; closing the form any other way leaves _Text empty.
      _Text = this.TxtInput.Text;
      this.Close();
    }

    private void MnuCancel_Click(object sender, EventArgs e)
    {
      this.Close();
    }
    public string ShowInput(string title)
    {
      if (title != null)
      {
        LblTitle.Text = title;
      }
      // Reset before each showing, so Cancel on a reused form returns "" rather than the previous
      // entry.
      _Text = "";
      base.ShowDialog();
      return _Text;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.MnuOk = new System.Windows.Forms.MenuItem();
      this.MnuCancel = new System.Windows.Forms.MenuItem();
      this.TxtInput = new System.Windows.Forms.TextBox();
      this.LblTitle = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // mainMenu1
      // 
      this.mainMenu1.MenuItems.Add(this.MnuOk);
      this.mainMenu1.MenuItems.Add(this.MnuCancel);
      // 
      // MnuOk
      // 
      this.MnuOk.Text = "Ok";
      this.MnuOk.Click += new System.EventHandler(this.MnuOk_Click);
      // 
      // MnuCancel
      // 
      this.MnuCancel.Text = "Cancel";
      this.MnuCancel.Click += new System.EventHandler(this.MnuCancel_Click);
      // 
      // TxtInput
      // 
      this.TxtInput.Location = new System.Drawing.Point(4, 30);
      this.TxtInput.Name = "TxtInput";
      this.TxtInput.Size = new System.Drawing.Size(233, 21);
      this.TxtInput.TabIndex = 0;
      // 
      // LblTitle
      // 
      this.LblTitle.Location = new System.Drawing.Point(4, 9);
      this.LblTitle.Name = "LblTitle";
      this.LblTitle.Size = new System.Drawing.Size(233, 20);
      this.LblTitle.Text = "Input Value:";
      // 
      // TextInput
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.AutoScroll = true;
      this.ClientSize = new System.Drawing.Size(240, 268);
      this.Controls.Add(this.LblTitle);
      this.Controls.Add(this.TxtInput);
      this.Menu = this.mainMenu1;
      this.Name = "TextInput";
      this.Text = "Input";
      this.ResumeLayout(false);

    }
    #endregion
  }
}
