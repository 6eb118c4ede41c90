/*
 * Models an array built from an integer index variable, a length expression and an element
 * expression. Serialization writes "length" under the caller's naming context and writes "var" and
 * "exp" under a pushed naming function. Deserialize creates a fresh integer symbol for "var" and
 * pushes a lookup that resolves that name to the new symbol while the element expression is read.
 * The index variable is therefore bound only inside "exp" and not in "length". The result type is
 * an array of the element expression's type.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Represents an array constructor.
	/// </summary>
	public sealed class ArrayConstructor : Expression
	{
		/// <summary>
		/// The reference to this constructor's own index symbol. Children yields it alongside
		/// length and expression.
		/// </summary>
		private readonly VariableReference variable;
		private readonly Expression length;
		private readonly Expression expression;

		/// <summary>
		/// Initializes a new instance of the <see cref="ArrayConstructor"/> class.
		/// </summary>
		/// <param name="variable">The index variable.</param>
		/// <param name="length">The length expression.</param>
		/// <param name="expression">The element expression.</param>
		/// <param name="location">The location at which this instance was defined, if any.</param>
		public ArrayConstructor(VariableReference variable, Expression length, Expression expression, ILocation location = null)
			: base(location ?? variable.Location.Merge(length.Location).Merge(expression.Location))
		{
			if (variable == null)
				throw new ArgumentNullException("variable");
			if (length == null)
				throw new ArgumentNullException("length");
			if (expression == null)
				throw new ArgumentNullException("expression");
			
			this.variable = variable;
			this.length = length;
			this.expression = expression;
		}
		
		/// <inheritdoc />
		public override void GetObjectData(ISerializer serializer)
		{
			serializer.AddValue("op", "ac");
			// Written before the naming context is pushed, so any variables in the length are
			// named as in the enclosing scope.
			serializer.AddValue("length", length);
			// The pushed function asks a clone of the context's names set, not the set itself, for
			// a name for each symbol, offering the symbol's own name as the starting point. The
			// clone exists only inside the using block and is dropped when the block ends.
			var variableNamesSet = ((UniqueNames<ValueSymbol>)serializer.GetContextValue("variable-names-set")).Clone();
			using (serializer.PushContextValue("variable-names", (Func<VariableSymbol, string>)(sym => variableNamesSet.GetName(sym, sym.Name))))
			{
				serializer.AddValue("var", variable);
				serializer.AddValue("exp", expression);
			}
		}

		internal static ArrayConstructor Deserialize(IDeserializer deserializer, Location location)
		{
			var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			var sourceLocation = new SerializationLocation(documentPart, location);
			
			if (!deserializer.HasValue("var"))
				throw new ErrorException(string.Empty, "An array constructor must have a \"var\" attribute.", sourceLocation);
			var varSourceLocation = new SerializationLocation(documentPart, location.PushOnPath("var"));
			// "var" is stored as a plain identifier string, not as a nested expression, and must
			// pass the identifier check.
			if (!deserializer.TryGetString("var", out var varName))
				throw new ErrorException(string.Empty, "Error reading the \"var\" attribute of an array constructor.", varSourceLocation);
			if (!SerializationHelpers.IsIdentifier(varName))
				throw new ErrorException(string.Empty, "Invalid identifier.", varSourceLocation);
			// A new integer-typed symbol is made for every deserialized constructor, so two
			// constructors that use the same name get distinct symbols.
			var variable = new VariableReference(new VariableSymbol(varName, IntegerType.Instance, false, varSourceLocation), varSourceLocation);
			if (variable == null)
				throw new ErrorException(string.Empty, "Invalid value for the \"var\" attribute of an array constructor.", varSourceLocation);

			if (!deserializer.HasValue("length"))
				throw new ErrorException(string.Empty, "An array constructor must have a \"length\" attribute.", sourceLocation);
			// "length" is read before the scoped lookup is pushed, so a use of the index name
			// inside it resolves through the outer lookup.
			if (!deserializer.TryGetValue<Expression>("length", out var length))
				throw new ErrorException(string.Empty, "Error reading the \"length\" attribute of an array constructor.", new SerializationLocation(documentPart, location.PushOnPath("length")));
			if (length == null)
				throw new ErrorException(string.Empty, "The \"length\" attribute of an array constructor must not be null.", new SerializationLocation(documentPart, location.PushOnPath("length")));
			
			if (!deserializer.HasValue("exp"))
				throw new ErrorException(string.Empty, "An array constructor must have an \"exp\" attribute.", sourceLocation);
			// The outer lookup is captured first because the pushed lambda falls back to it for
			// every other name.
			var outerVariableLookup = (Func<string, VariableSymbol>)deserializer.GetContextValue("variable-lookup");
			Expression expression;
			// With "var" set to "i", a use of "i" inside "exp" resolves to the new symbol even if
			// an outer "i" exists, while a use of "n" still goes to the outer lookup.
			using (deserializer.PushContextValue("variable-lookup", (Func<string, VariableSymbol>)(s => s == variable.Variable.Name ? variable.Variable : outerVariableLookup(s))))
			{
				if (!deserializer.TryGetValue<Expression>("exp", out expression))
					throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of an array constructor.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
				if (expression == null)
					throw new ErrorException(string.Empty, "The \"exp\" attribute of an array constructor must not be null.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
			}

			// sourceLocation is passed so the constructor does not merge the child locations.
			return new ArrayConstructor(variable, length, expression, sourceLocation);
		}

		/// <inheritdoc/>
		public override IEnumerable<Expression> Children
		{
			get
			{
				yield return variable;
				yield return length;
				yield return expression;
			}
		}

		/// <inheritdoc/>
		public override bool IsConstant
		{
			// The index variable is not considered, so with a constant length and a constant
			// element expression the whole constructor counts as constant.
			get { return length.IsConstant && expression.IsConstant; }
		}
		
		/// <inheritdoc/>
		public override ValueSymbolType Type
		{
			// A new ArrayType is built on each read, wrapping the element expression's type and
			// carrying this node's location.
			get { return new ArrayType(expression.Type, Location); }
		}
		
		/// <inheritdoc />
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var baseValid = base.IsValid(eh);
			var valid = true;

			// The type checks run only when base validation passed. Both checks always run so that
			// every error reaches eh. The element expression's type is not checked here.
			if (baseValid)
			{
				if (!IntegerType.Instance.IsAssignableFrom(variable.Type))
				{
					eh(string.Empty, "Type error: expected variable of type \"int\", found variable of type \"" + variable.Type.ToString() + "\".", Severity.Error, variable.Location);
					valid = false;
				}

				if (!IntegerType.Instance.IsAssignableFrom(length.Type))
				{
					eh(string.Empty, "Type error: expected \"int\", found \"" + length.Type.ToString() + "\".", Severity.Error, length.Location);
					valid = false;
				}
			}

			return baseValid && valid;
		}
		
		/// <inheritdoc/>
		public override int GetHashCode()
		{
			// Hashes the same three fields that Equals compares, in the same order, with a
			// multiplier of 31.
			return ((0x0DA9D59A + variable.GetHashCode()) * 31 + length.GetHashCode()) * 31 + expression.GetHashCode();
		}

		/// <inheritdoc/>
		public override bool Equals(Expression element)
		{
			if (ReferenceEquals(this, element))
				return true;
			
			var oe = element as ArrayConstructor;
			return oe != null && variable.Equals(oe.variable) && length.Equals(oe.length) && expression.Equals(oe.expression);
		}

		/// <summary>
		/// Gets the index variable.
		/// </summary>
		public VariableReference Variable
		{
			get { return variable; }
		}
		
		/// <summary>
		/// Gets the length expression.
		/// </summary>
		public Expression Length
		{
			get { return length; }
		}
		
		/// <summary>
		/// Gets the element expression.
		/// </summary>
		public Expression Expression
		{
			get { return expression; }
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return "array()";
		}
		
		/// <inheritdoc/>
		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}
		
		/// <inheritdoc/>
		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
		{
			return transformer.Traverse(this);
		}
		
		/// <inheritdoc/>
		protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
