/*
 * Reads and writes a public instance property of a parameter object by name through reflection.
 * Each call compiles a small expression that converts between the caller's type T and the
 * property's declared type, so numeric conversions and boxing follow C# conversion rules.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Pelrifen.Modularity;

public static class IParameterObjectExtensions {
	public static void SetValue<T>(this IParameterObject parameterObject, string name, T value) {
		if (name == null) throw new ArgumentNullException("name");

		PropertyInfo property = parameterObject.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
		if (property == null) throw new ArgumentException();

		MethodInfo setter = property.GetSetMethod();
		if (setter == null) throw new ArgumentException();
		// The lambda converts T to the property type and then boxes it. For example, an int 3
		// passed for a double property becomes a boxed 3.0. Building Expression.Convert throws
		// InvalidOperationException when no conversion exists between the two types.
		ParameterExpression input = Expression.Parameter(typeof(T));
		Func<T, object> convert = Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Convert(input,
																										   property.
																											   PropertyType),
																						typeof(object)), input).Compile();

		setter.Invoke(parameterObject, new[] { convert.Invoke(value) });
	}

	public static T GetValue<T>(this IParameterObject parameterObject, string name) {
		if (name == null) throw new ArgumentNullException("name");

		PropertyInfo property = parameterObject.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
		if (property == null) throw new ArgumentException();

		MethodInfo getter = property.GetGetMethod();
		if (getter == null) throw new ArgumentException();

		// Mirrors the setter path: the boxed getter result is unboxed to the property type and
		// then converted to T.
		ParameterExpression input = Expression.Parameter(typeof(object));
		Func<object, T> convert = Expression.Lambda<Func<object, T>>(Expression.Convert(Expression.Convert(input,
																										   property.
																											   PropertyType),
																						typeof(T)), input).Compile();

		return convert.Invoke(getter.Invoke(parameterObject, null));
	}
}
