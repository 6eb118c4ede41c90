/*
 * Pairs a property with its simulation info and with the importance expression and operations
 * chosen for it; the base name and location are taken from the property.
 */
using Pelrifen.Expressions;
using System;

namespace Pelrifen.Simulation
{
  internal sealed class PropertyConfiguration : PropertyConfigurationBase
  {
    private readonly Property property;
    private readonly SimulationPropertyInfo propertyInfo;
    /// <summary>
    /// Set after construction; the constructor leaves these three at their defaults.
    /// </summary>
    public Expression ImportanceExpression;
    public ImportanceOperation ImportanceConjunctionOperation;
    public ImportanceOperation ImportanceDisjunctionOperation;

    public PropertyConfiguration(Property property, SimulationPropertyInfo propertyInfo)
      : base(property.Name, property.Location)
    {
      if (property == null)
        throw new ArgumentNullException(nameof(property));
      if (propertyInfo == null)
        throw new ArgumentNullException(nameof(propertyInfo));

      this.property = property;
      this.propertyInfo = propertyInfo;
    }

    public Property Property { get { return this.property; } }

    public SimulationPropertyInfo PropertyInfo { get { return this.propertyInfo; } }
  }
}
