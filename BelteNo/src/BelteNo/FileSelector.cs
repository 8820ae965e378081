/*
 * Modal file picker built on a KListControl. It shows the current folder's subfolders and then its
 * files, moves up or down the tree as items are clicked, and closes with SelectedFile holding the
 * chosen full path, or null after Cancel. Callers may set StartPath and Pattern before showing it.
 * Load falls back to the application folder and sizes the list to the form. Navigate is the only
 * place that rebuilds the list, and it also rewrites StartPath, which the up entry uses to find
 * the parent folder.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BelteNo
{
  public class FileSelector : System.Windows.Forms.Form
  {
    public string StartPath;
    public string SelectedFile;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.MainMenu mainMenu1;
    private KListControl WList;
    private System.Windows.Forms.MenuItem menuItem1;
    /// <summary>
    /// Wildcards applied in turn to the current folder; the default lists every file.
    /// </summary>
    private string[] _Patterns=new string[]{"*"} ;
    // '\' on the phone; the listing hands back paths with the platform's separator.
    private static readonly char Separator = System.IO.Path.DirectorySeparatorChar;
    public FileSelector()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    public string Pattern
    {
      set
      {
        // Splits alternatives such as "*.txt|*.xml" into {"*.txt", "*.xml"}; the property can only
        // be written.
        _Patterns = value.Split('|');
      }
    }



    private void FileSelector_Load(object sender, System.EventArgs e)
    {
      if (StartPath == null)
      {
        StartPath = Config.ConfigProvider.AppPath;
      }
      WList.Height = this.Height;
      WList.Width = this.Width;
      WList.Layout = KListControl.KListLayout.Vertical;
      Navigate(StartPath);
    }

    private void WList_SelectedItemClicked(object sender, EventArgs e)
    {
      KListControl.IKListItem Item = WList.SelectedItem;
      if (Item is FolderKListItem)
      {
        // This is the up entry. Its parent is StartPath cut at the last separator, so
        // \Storage\Docs becomes \Storage, while \Storage (separator at index 0) goes to the root
        // \.
        if (((string)Item.Value) == "...")
        {
          if (StartPath.LastIndexOf(Separator) == 0)
          {
            Navigate("\\");
          }
          else
          {
            Navigate(StartPath.Substring(0, StartPath.LastIndexOf(Separator)));
          }
        }
        else
        {
          Navigate((string)Item.Value);
        }
      }
      else
      {
        // The Value of a non-folder item is the file's full path.
        SelectedFile = (string)Item.Value;
        this.Close();
      }
    }

    private void Navigate(string path)
    {
      WList.Clear();
      path = path.Replace('\\', Separator);
      // StartPath is kept without a trailing separator. The path must not be empty.
      if (path[path.Length - 1] == Separator)
      {
        // Navigating to \ therefore leaves StartPath empty.
        StartPath = path.Substring(0, path.Length - 1);
      }
      else
      {
        StartPath = path;
      }
      FolderKListItem ki = null;
      string[] Dirs = System.IO.Directory.GetDirectories(path);
      // The root gets no up entry.
      if (path != Separator.ToString())
      {
        ki = new FolderKListItem(WList, null, null);
        WList.AddItem("...", "...", ki);

      }
      foreach (string Dir in Dirs)
      {
        ki = new FolderKListItem(WList, null, null);
        // The caption is the last path segment with a trailing \, so \Storage\Docs shows as Docs\,
        // while the value keeps the full path.
        WList.AddItem(Dir.Substring(Dir.LastIndexOf(Separator) + 1) + "\\", Dir, ki);
      }
      Dirs = null;
      List<string> FileNames = GetFilesByPatterns(path);
      foreach (string FileName in FileNames)
      {
        WList.AddItem(System.IO.Path.GetFileName(FileName), FileName);
      }
      FileNames.Clear();
      FileNames = null;
    }
    private List<string> GetFilesByPatterns(string path)
    {
      List<string> Files = new List<string>();
      foreach (string P in _Patterns)
      {
        // A file that matches several patterns is added once for each pattern.
        foreach (string F in System.IO.Directory.GetFiles(path, P))
        {
          Files.Add(F);
        }
      }
      // Sorting after all patterns have run merges their results into one alphabetical list.
      Files.Sort();
      return Files;
    }

    private void menuItem1_Click(object sender, EventArgs e)
    {
      // Cancel clears any earlier choice, so the caller sees null.
      SelectedFile = null;
      this.Close();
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
      this.menuItem1 = new System.Windows.Forms.MenuItem();
      this.WList = new BelteNo.KListControl();
      this.SuspendLayout();
      // 
      // mainMenu1
      // 
      this.mainMenu1.MenuItems.Add(this.menuItem1);
      // 
      // menuItem1
      // 
      this.menuItem1.Text = "Cancel";
      this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
      // 
      // WList
      // 
      this.WList.ItemHeight = 40;
      this.WList.Location = new System.Drawing.Point(0, 0);
      this.WList.MaxVelocity = 60;
      this.WList.Name = "WList";
      this.WList.Size = new System.Drawing.Size(240, 268);
      this.WList.TabIndex = 0;
      this.WList.SelectedItemClicked += new System.EventHandler(this.WList_SelectedItemClicked);
      // 
      // FileSelector
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.ClientSize = new System.Drawing.Size(240, 268);
      this.Controls.Add(this.WList);
      this.Menu = this.mainMenu1;
      this.Name = "FileSelector";
      this.Text = "Select File";
      this.Load += new System.EventHandler(this.FileSelector_Load);
      this.ResumeLayout(false);

    }
    #endregion
  }
}
