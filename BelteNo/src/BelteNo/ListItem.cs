/*
 * A text and value pair for combo box entries.
 */
namespace BelteNo
{
  public class ListItem
  {
    private string _Value;

    public string Value
    {
      get { return _Value; }
      set { _Value = value; }
    }
    private string _Text;

    public string Text
    {
      get { return _Text; }
      set { _Text = value; }
    }
    /// <summary>
    /// The combo box displays the Text.
    /// </summary>
    public override string ToString()
    {
      return _Text;
    }

  }
}
