/*
 * Represents a literal of a user-defined datatype: a datatype plus an array of member-name and
 * expression pairs, kept sorted by name. The constructor sorts the pairs so that hashing and
 * index-by-index equality do not depend on the order the members were given in. Deserialize
 * resolves the type name with a lookup function taken from the deserializer context, and
 * GetObjectData turns the type back into a name with another context function, so both directions
 * need those context entries. IsValid checks each named member against the datatype's declared
 * members and their types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class DatatypeValue : LValue
    {
        private readonly ValueSymbolType datatype;
        private readonly DatatypeMemberValue[] memberValues;

        public DatatypeValue(ValueSymbolType datatype, DatatypeMemberValue[] memberValues, ILocation location)
            : base(location)
        {
            if (datatype is null)
            {
                throw new ArgumentNullException(nameof(datatype));
            }

            if (memberValues is null)
            {
                throw new ArgumentNullException(nameof(memberValues));
            }

            // Array.Sort uses DatatypeMemberValue.CompareTo, so the caller's array is reordered in
            // place by member name, and that same array is stored. For example, members given as
            // b, a are stored as a, b.
            Array.Sort(memberValues);

            this.datatype = datatype;
            this.memberValues = memberValues;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "dv");
            // The serializer context must supply a function that maps a Datatype to its serialized
            // name. The cast on the next line assumes the stored type is a Datatype.
            var datatypeNames = ((Func<Datatype, string>)serializer.GetContextValue("datatype-names"));
            serializer.AddValue("type", datatypeNames((Datatype)this.datatype));
            serializer.AddValue("values", this.memberValues);
        }

        internal static DatatypeValue Deserialize(IDeserializer deserializer, Location location)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var currentLocation = new SerializationLocation(documentPart, location);
            // The deserializer context must supply a function that turns a type name into a
            // Datatype. The function is also passed the current location.
            var datatypeLookup = ((Func<string, Location, Datatype>)deserializer.GetContextValue("datatype-lookup"));

            if (!deserializer.HasValue("type"))
            {
                throw new ErrorException(string.Empty, "A datatype value must have a \"type\" attribute.", currentLocation);
            }

            string datatypeName;

            if (!deserializer.TryGetString("type", out datatypeName))
            {
                throw new ErrorException(string.Empty, "Error reading the \"type\" attribute of a datatype value.", new SerializationLocation(documentPart, location.PushOnPath("type")));
            }

            if (!SerializationHelpers.IsIdentifier(datatypeName))
            {
                throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(documentPart, location.PushOnPath("type")));
            }

            // The type name is resolved here, before any of the "values" checks run.
            var datatype = datatypeLookup(datatypeName, location);

            if (!deserializer.HasValue("values"))
            {
                throw new ErrorException(string.Empty, "A datatype value must have a \"values\" attribute.", currentLocation);
            }

            if (!deserializer.TryGetValue("values", out DatatypeMemberValue[] values))
            {
                throw new ErrorException(string.Empty, "Error reading the \"values\" attribute of a datatype value.", new SerializationLocation(documentPart, location.PushOnPath("values")));
            }

            if (values is null)
            {
                throw new ErrorException(string.Empty, "The \"values\" attribute of a datatype value must not be null.", new SerializationLocation(documentPart, location.PushOnPath("values")));
            }

            // Null elements are rejected because IsValid, Children, Equals and GetHashCode all
            // read the members of every element.
            if (values.Any(ae => ae is null))
            {
                throw new ErrorException(string.Empty, "The \"values\" attribute of a datatype value must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("values")));
            }

            return new DatatypeValue(datatype, values, currentLocation);
        }

        /// <summary>
        /// Children and RValueChildren both yield the member expressions in sorted member-name
        /// order.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get { return this.memberValues.Select(mv => mv.Value); }
        }

        /// <summary>
        /// A datatype literal has no root variable. Prefix below returns null in the same way.
        /// </summary>
        public override VariableSymbol RootVariable
        {
            get { return null; }
        }

        public override IEnumerable<Expression> RValueChildren
        {
            get { return this.memberValues.Select(mv => mv.Value); }
        }

        public override ValueSymbolType Type
        {
            get { return this.datatype; }
        }

        /// <summary>
        /// Reports each problem through eh and continues, so one call can report several errors.
        /// The result is false if the base check or any check here failed.
        /// </summary>
        public override bool IsValid(ComponentErrorHandler eh)
        {
            var valid = base.IsValid(eh);
            var validTypes = true;

            if (!(this.datatype is Datatype dt))
            {
                eh(string.Empty, "Type error: expected datatype, found \"" + this.datatype + "\".", Severity.Error, this.Location);
                validTypes = false;
            }
            else if (valid)
            {
                // The member checks run only when base validation passed, because they read the
                // type of each member expression.
                for (int i = 0; i < this.memberValues.Length; i++)
                {
                    // A negative index means the datatype has no member with this name. Otherwise
                    // the index selects that member's declaration in dt.Members.
                    var ind = dt.IndexOf(this.memberValues[i].Member);

                    if (ind < 0)
                    {
                        eh(string.Empty, "Datatype \"" + dt.Name + "\" does not have a member named \"" + this.memberValues[i].Member + "\".", Severity.Error, this.Location);
                        validTypes = false;
                    }
                    else if (!dt.Members[ind].Type.IsAssignableFrom(this.memberValues[i].Value.Type))
                    {
                        // The type error is reported at the member expression's location, not at
                        // the location of the whole literal.
                        eh(string.Empty, "Type error: expected \"" + dt.Members[ind].Type + "\", found \"" + this.memberValues[i].Value.Type + "\".", Severity.Error, this.memberValues[i].Value.Location);
                        validTypes = false;
                    }
                }
            }

            return valid & validTypes;
        }

        /// <summary>
        /// Starts from a seed plus the datatype's hash, then folds in each pair's hash in stored
        /// order. For pairs a, b the result is ((seed + hash(datatype)) * 31 + hash(a)) * 31 +
        /// hash(b). Because the constructor sorts, input order b, a gives the same value.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var h = 295819332;
                h += this.datatype.GetHashCode();

                for (int i = 0; i < this.memberValues.Length; i++)
                {
                    h = h * 31 + this.memberValues[i].GetHashCode();
                }

                return h;
            }
        }

        /// <summary>
        /// Two values are equal when the other is a DatatypeValue, its datatype passes the !=
        /// check, it has the same number of pairs, and the name and expression match at every
        /// index.
        /// </summary>
        public override bool Equals(Expression element)
        {
            if (element == this)
            {
                return true;
            }

            if (!(element is DatatypeValue op) || this.datatype != op.datatype || this.memberValues.Length != op.memberValues.Length)
            {
                return false;
            }

            for (int i = 0; i < this.memberValues.Length; i++)
            {
                // Names and values are compared here; pairing relies on both arrays being sorted by
                // member name.
                if (!object.Equals(this.memberValues[i].Member, op.memberValues[i].Member) || !this.memberValues[i].Value.Equals(op.memberValues[i].Value))
                {
                    return false;
                }
            }

            return true;
        }

        public Datatype Datatype
        {
            get { return (Datatype)this.datatype; }
        }

        public DatatypeMemberValue[] MemberValues
        {
            get { return this.memberValues; }
        }

        public override string ToString()
        {
            return "datatype { ... }";
        }

        /// <summary>
        /// The safe equality and the safe hash simply reuse Equals and GetHashCode.
        /// </summary>
        public override bool SafeEquals(LValue element)
        {
            return this.Equals(element);
        }

        protected override int GetSafeHashCodeValue()
        {
            return this.GetHashCode();
        }

        public override LValue Prefix
        {
            get { return null; }
        }

        /// <summary>
        /// The visitor's Compute overload for DatatypeValue is selected here. The two transformer
        /// methods below dispatch the same way.
        /// </summary>
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
