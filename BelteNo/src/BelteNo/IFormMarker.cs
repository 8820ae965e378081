namespace BelteNo
{
  /// <summary>
  /// Marks the stand-alone program's main form: a BelteNoControl whose parent is one runs from the
  /// program's own folder and may go full screen.
  /// </summary>
  public interface IFormMarker
  {
  }
}
