/*
 * Keeps one process-wide registry of IComponent instances discovered through MEF. Initialize
 * creates the registry and loads each plugin file listed under "components" in the "Components"
 * configuration. Each new assembly is added to the aggregate catalog, and because
 * AvailableComponents is imported with recomposition allowed, the container refreshes that list as
 * catalogs arrive. Lookups by Guid scan the current list, and Instance throws until Initialize has
 * run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Pelrifen.Modularity
{
  public sealed class Components
  {
    [ImportMany(AllowRecomposition = true)]
    public IEnumerable<IComponent> AvailableComponents { get; private set; }
    /// <summary>
    /// Locations of assemblies already catalogued; it is also the lock object for both LoadPlugin
    /// overloads.
    /// </summary>
    private readonly HashSet<String> loadedPlugins = new HashSet<String>();
    private readonly AggregateCatalog catalog;
    private static Components instance;

    private Components()
    {
      AvailableComponents = new LinkedList<IComponent>();
      catalog = new AggregateCatalog();
      CompositionContainer container = new CompositionContainer(catalog);

      // Composing against the still-empty catalog sets up the import that later catalog additions
      // update.
      container.ComposeParts(this);
    }

    public void LoadPlugin(Assembly assembly)
    {
      lock (loadedPlugins)
      {
        // HashSet.Add returns false for a path already present, so loading the same assembly again
        // does nothing.
        if (!loadedPlugins.Add(assembly.Location))
        {
          return;
        }
      }

      catalog.Catalogs.Add(new AssemblyCatalog(assembly));
    }

    public void LoadPlugin(String filename)
    {
      if (!Path.IsPathRooted(filename))
      {
        // Relative names resolve against the directory of this library's assembly, not the working
        // directory.
        filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
      }

      lock (loadedPlugins)
      {
        if (!loadedPlugins.Contains(filename))
        {
          LoadPlugin(Assembly.LoadFrom(filename));
        }
      }
    }

    public IComponent this[Guid id]
    {
      get
      {
        // Linear scan in which the first component with a matching Id wins; null means no match.
        foreach (IComponent component in AvailableComponents)
        {
          if (component.Id == id)
          {
            return component;
          }
        }
        return null;
      }
    }

    public IComponent GetRequired(Guid id)
    {
      IComponent component = this[id];
      if (component == null)
      {
        throw new MissingComponentException(id);
      }
      return component;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Initialize()
    {
      // Each call replaces any earlier registry with a fresh, empty one.
      instance = new Components();

      String[] components;
      using (Configuration configuration = Configuration.Get("Components"))
      {
        // A missing value, or one that is not a string array, gives null, and then no plugins are
        // loaded.
        components = configuration["components"] as String[];
      }

      if (components != null)
      {
        for (Int32 i = 0; i < components.Length; ++i)
        {
          instance.LoadPlugin(components[i]);
        }
      }
    }

    public static Components Instance
    {
      get
      {
        if (instance == null)
        {
          throw new InvalidOperationException("The component repository must be initialized first.");
        }
        return instance;
      }
    }
  }
}
