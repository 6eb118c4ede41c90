/*
 * Immutable description of a model parameter: it has a non-empty name and a required type, while
 * the default value and the optional flag are stored without any check against that type.
 */
using System;

namespace Pelrifen.Modularity
{
  public class ExperimentParameter : IExperimentParameter
  {
    private readonly String name;
    private readonly ITypeInfo type;
    private readonly Object defaultValue;
    private readonly Boolean isOptional;

    public ExperimentParameter(String name, ITypeInfo type, Object defaultValue = null, Boolean isOptional = false)
    {
      if (name == null)
      {
        throw new ArgumentNullException("name");
      }
      if (type == null)
      {
        throw new ArgumentNullException("type");
      }
      if (name.Length == 0)
      {
        throw new ArgumentException();
      }

      this.name = name;
      this.type = type;
      this.defaultValue = defaultValue;
      this.isOptional = isOptional;
    }

    public String Name
    {
      get
      {
        return name;
      }
    }

    public ITypeInfo Type
    {
      get
      {
        return type;
      }
    }

    public Object DefaultValue
    {
      get
      {
        return defaultValue;
      }
    }

    public Boolean IsOptional
    {
      get
      {
        return isOptional;
      }
    }
  }
}
