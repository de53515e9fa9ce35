// Stand-in for the SeafClient package's types, as its stand-in session in SeafSession.cs gives them.
namespace SeafClient.Types
{
  /// <summary>
  /// Only Name here; the SeafClient library's SeafLibrary also carries an id.
  /// </summary>
  public class SeafLibrary
  {
    public string Name { get; set; }
  }

  public class SeafDirEntry
  {
    public string Name { get; set; }
    public DirEntryType Type { get; set; }
    internal string FullName { get; set; }
  }

  public enum DirEntryType
  {
    File,
    Dir
  }
}
