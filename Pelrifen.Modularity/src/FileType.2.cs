/*
 * Value that pairs a file extension with a name; neither is validated, and default(FileType) has
 * both set to null.
 */
using System;

namespace Pelrifen.Modularity
{
  public struct FileType
  {
    private readonly String extension;
    private readonly String name;

    public FileType(String extension, String name)
    {
      this.extension = extension;
      this.name = name;
    }

    public String Extension
    {
      get
      {
        return extension;
      }
    }

    public String Name
    {
      get
      {
        return name;
      }
    }
  }
}
