/*
 * Modal picker that shows a title and a combo box built from a '|'-separated option string, and
 * returns the chosen item's Value. ShowInput fills the list, blocks in ShowDialog and then returns
 * _Selected, which only the Ok handler sets.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BelteNo
{
  public class ListInput : System.Windows.Forms.Form
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.MenuItem MnuOk;
    private System.Windows.Forms.MenuItem MnuCancel;
    private System.Windows.Forms.Label LblTitle;
    private System.Windows.Forms.ComboBox List;
    /// <summary>
    /// Left unchanged when Cancel closes the form, so a fresh form returns an empty string.
    /// </summary>
    private string _Selected = "";
    public ListInput()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    private void MnuOk_Click(object sender, EventArgs e)
    {
      if (List.SelectedItem == null)
      {
        // Choosing Ok with nothing selected yields an empty string.
        _Selected = "";
      }
      else
      {
        _Selected = ((ListItem)List.SelectedItem).Value;
      }
      this.Close();
    }

    private void MnuCancel_Click(object sender, EventArgs e)
    {
      this.Close();
    }
    public string ShowInput(string title, string options, bool hasValues)
    {
      if (title != null)
      {
        LblTitle.Text = title;
      }
      string[] ops = options.Split('|');
      if (hasValues)
      {
        // Pairs run text then value: "Red|r|Blue|b" gives Red→r and Blue→b. An odd count makes the
        // last ops[i + 1] read past the end and throw.
        for (int i = 0; i < ops.Length; i += 2)
        {
          ListItem x = new ListItem();
          x.Text = ops[i];
          x.Value = ops[i + 1];
          List.Items.Add(x);
        }
      }
      else
      {
        // Without values, each option serves as its own value.
        for (int i = 0; i < ops.Length; i++)
        {
          ListItem x = new ListItem();
          x.Text = ops[i];
          x.Value = ops[i];
          List.Items.Add(x);
        }
      }
      base.ShowDialog();
      return _Selected;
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
      this.LblTitle = new System.Windows.Forms.Label();
      this.List = new System.Windows.Forms.ComboBox();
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
      // LblTitle
      // 
      this.LblTitle.Location = new System.Drawing.Point(4, 9);
      this.LblTitle.Name = "LblTitle";
      this.LblTitle.Size = new System.Drawing.Size(233, 20);
      this.LblTitle.Text = "Input Value:";
      // 
      // List
      // 
      this.List.Location = new System.Drawing.Point(4, 33);
      this.List.Name = "List";
      this.List.Size = new System.Drawing.Size(236, 22);
      this.List.TabIndex = 1;
      // 
      // ListInput
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.AutoScroll = true;
      this.ClientSize = new System.Drawing.Size(240, 268);
      this.Controls.Add(this.List);
      this.Controls.Add(this.LblTitle);
      this.Menu = this.mainMenu1;
      this.Name = "ListInput";
      this.Text = "Input";
      this.ResumeLayout(false);

    }
    #endregion
  }
}
