/*
 * Builds a recursive channel datatype and four functions over it as expression trees, describing a
 * queue stored as a run-length list. A channel value is an option: none is an empty queue,
 * otherwise a node holds an item in hd, how many copies of it in number, and the rest of the queue
 * in tl. The constructor builds every symbol and body. The properties only hand out the built
 * objects: Datatypes and Functions for declaration, and the individual symbols and
 * ControlChannelType for use in expressions that read or extend channels.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    /// <summary>
    /// Represents the queue data structure associated with control channels.
    /// </summary>
    public class ChannelDataStructure
    {
        /// <summary>
        /// Member names of the channel node; hd and tl are also the names of the head and tail
        /// functions, and number is also the name of append's count parameter.
        /// </summary>
        private const string HeadString = "hd";
        private const string TailString = "tl";
        private const string NumberString = "number";

        /// <summary>
        /// Option over the channel datatype, so none stands for an empty queue; the node datatype
        /// itself is reached through its ElementType.
        /// </summary>
        private readonly OptionType controlChannelType;
        /// <summary>
        /// Function symbols built in the constructor and exposed by the properties below; append
        /// and length call themselves recursively.
        /// </summary>
        private readonly UserDefinedFunctionSymbol headFunction, tailFunction, lengthFunction, appendFunction;

        /// <summary>
        /// Initializes a new instance of <see cref="ChannelDataStructure"/>.
        /// </summary>
        /// <param name="location">A specification of the source location.</param>
        public ChannelDataStructure(ILocation location)
        {
            if (location == null)
                throw new ArgumentNullException("location");

            // The option type is created before the members are set because tl must have the
            // option-of-channel type, so the datatype refers to itself.
            var controlChannelDatatype = new Datatype("channel", location);
            this.controlChannelType = new OptionType(controlChannelDatatype);

            controlChannelDatatype.Members = new NamedMember[]
            {
                new NamedMember(TailString, this.controlChannelType, location),
                new NamedMember(HeadString, IntegerType.Instance, location),
                new NamedMember(NumberString, IntegerType.Instance, location),
            };

            // The symbol exists before its body so that the body can call it recursively through
            // appendToTail.
            this.appendFunction = new UserDefinedFunctionSymbol("append", controlChannelDatatype, location);
            // One empty-option expression is shared by the append and length bodies.
            EmptyOption emptyOption = new EmptyOption(location);

            // Creating parameters
            NamedParameter tailParameter = new NamedParameter("ls", this.controlChannelType, location);
            VariableReference tailReference = new VariableReference(tailParameter.Variable, tailParameter.Location);
            
            // number is how many copies of item to append, so one call can add a run of equal
            // items.
            NamedParameter numberParameter = new NamedParameter(NumberString, IntegerType.Instance, location);
            VariableReference numberReference = new VariableReference(numberParameter.Variable, location);
            
            NamedParameter itemParameter = new NamedParameter("item", IntegerType.Instance, location);
            VariableReference itemReference = new VariableReference(itemParameter.Variable, itemParameter.Location);

            // Unwraps ls to reach its node; these accesses appear only in branches reached when ls
            // is not none.
            OptionAccess tailOption = new OptionAccess(tailReference, location);
            DatatypeAccess tailOptionTail = new DatatypeAccess(tailOption, TailString, location);
            DatatypeAccess tailOptionHead = new DatatypeAccess(tailOption, HeadString, location);
            DatatypeAccess tailOptionNumber = new DatatypeAccess(tailOption, NumberString, location);

            Equal tailOptionEqualsNone = new Equal(tailReference, emptyOption, location);
            // Result when ls is empty: a single node holding item with count number and no tail.
            DatatypeValue elementAppendNonEmpty = new DatatypeValue(controlChannelDatatype, new DatatypeMemberValue[] {
                    new DatatypeMemberValue(HeadString, itemReference),
                    new DatatypeMemberValue(TailString, emptyOption),
                    new DatatypeMemberValue(NumberString, numberReference) }, location);

            // Merge condition: ls is the last node and already holds item, so the run grows
            // instead of a new node being added; only the last node is compared, so equal items
            // earlier in the queue stay separate runs.
            BooleanAnd elementAppendTailEmpty = new BooleanAnd(
                new Equal(tailOptionTail, emptyOption, location),
                new Equal(tailOptionHead, itemReference, location), location);

            // Merged node, with the count increased by number; e.g. ls = {hd 5, tl none, number
            // 2}, item 5 and number 3 give {hd 5, tl none, number 5}.
            DatatypeValue datatypeAppendEmpty = new DatatypeValue(controlChannelDatatype, new DatatypeMemberValue[] {
                    new DatatypeMemberValue(HeadString, tailOptionHead),
                    new DatatypeMemberValue(TailString, tailOptionTail),
                    new DatatypeMemberValue(NumberString, new Addition(tailOptionNumber, numberReference, location)) }, location);

            // Otherwise this node is kept and the call recurses into tl; e.g. ls = {hd 5, tl none,
            // number 2}, item 7 and number 3 give {hd 5, tl {hd 7, tl none, number 3}, number 2}.
            FunctionCall appendToTail = new FunctionCall(this.appendFunction, new Expression[] { tailOptionTail, itemReference, numberReference }, location);
            DatatypeValue datatypeAppendNonEmpty = new DatatypeValue(controlChannelDatatype, new DatatypeMemberValue[] {
                    new DatatypeMemberValue(HeadString, tailOptionHead),
                    new DatatypeMemberValue(TailString, appendToTail),
                    new DatatypeMemberValue(NumberString, tailOptionNumber) }, location);

            this.appendFunction.SetParameters(new NamedParameter[] { tailParameter, itemParameter, numberParameter });
            this.appendFunction.Body = new Choice(
                tailOptionEqualsNone, // if ls = none
                elementAppendNonEmpty, // then { head = item, tail = none, number = number }
                new Choice(
                    elementAppendTailEmpty, // if ls.tail = none and ls.head = item
                    datatypeAppendEmpty, // then { head = ls.head, tail = none, number = ls.number + number }
                    datatypeAppendNonEmpty, // else { head = ls.head, tail = append(ls.tail, item, number), number = ls.number }
                    location), location);

            // length sums the counts of all nodes, not the number of nodes: for the two-node queue
            // above it gives 3 + 2 = 5, and 0 for none.
            this.lengthFunction = new UserDefinedFunctionSymbol("length", IntegerType.Instance, location);
            // A fresh parameter and fresh references, so this body refers to its own parameter and
            // not to append's.
            tailParameter = new NamedParameter("ls", this.controlChannelType, location);
            tailReference = new VariableReference(tailParameter.Variable, tailParameter.Location);
            tailOption = new OptionAccess(tailReference, location);
            tailOptionTail = new DatatypeAccess(tailOption, TailString, location);
            tailOptionNumber = new DatatypeAccess(tailOption, NumberString, location);

            tailOptionEqualsNone = new Equal(tailReference, emptyOption, location);
            FunctionCall lengthOfTail = new FunctionCall(this.lengthFunction, new Expression[] { tailOptionTail }, location);
            Expression lengthOfTailPlusNumber = new Addition(lengthOfTail, tailOptionNumber, location);
            this.lengthFunction.SetParameters(new NamedParameter[] { tailParameter });
            this.lengthFunction.Body = new Choice(
                tailOptionEqualsNone,
                new NumericValue(0, location),
                lengthOfTailPlusNumber, location);

            // head returns hd of the first node; its body has no branch for an empty queue.
            this.headFunction = new UserDefinedFunctionSymbol(HeadString, IntegerType.Instance, location);
            tailParameter = new NamedParameter("ls", this.controlChannelType, location);
            tailOption = new OptionAccess(new VariableReference(tailParameter.Variable, tailParameter.Location), location);
            this.headFunction.SetParameters(new NamedParameter[] { tailParameter });
            this.headFunction.Body = new DatatypeAccess(tailOption, HeadString, location);

            // tail removes one copy of the front item. A node with count 1 is dropped in favour of
            // tl, and any other node has its count lowered by one; e.g. {hd 5, tl X, number 2}
            // gives {hd 5, tl X, number 1}, and that in turn gives X.
            this.tailFunction = new UserDefinedFunctionSymbol(TailString, this.controlChannelType, location);
            tailParameter = new NamedParameter("ls", this.controlChannelType, location);
            tailOption = new OptionAccess(new VariableReference(tailParameter.Variable, tailParameter.Location), location);
            tailOptionHead = new DatatypeAccess(tailOption, HeadString, location);
            tailOptionNumber = new DatatypeAccess(tailOption, NumberString, location);
            // Here the reused variable holds the condition number = 1, the case where removing one
            // copy empties the front node.
            tailOptionEqualsNone = new Equal(tailOptionNumber, new NumericValue(1, location), location);
            tailOptionTail = new DatatypeAccess(tailOption, TailString, location);
            Subtraction newTailNumber = new Subtraction(tailOptionNumber, new NumericValue(1, location), location);

            datatypeAppendNonEmpty =  new DatatypeValue(controlChannelDatatype, new DatatypeMemberValue[] {
                    new DatatypeMemberValue(HeadString, tailOptionHead),
                    new DatatypeMemberValue(TailString, tailOptionTail),
                    new DatatypeMemberValue(NumberString, newTailNumber) }, location);

            this.tailFunction.SetParameters(new NamedParameter[] { tailParameter });
            this.tailFunction.Body = new Choice(
                tailOptionEqualsNone,
                tailOptionTail,
                datatypeAppendNonEmpty, location);
        }

        /// <summary>
        /// Gets a collection with datatype declarations.
        /// </summary>
        public IEnumerable<Datatype> Datatypes
        {
            // Yields the single channel datatype, recovered from the option type's ElementType.
            get 
            {
                yield return (Datatype)(object)this.controlChannelType.ElementType;
            }
        }

        /// <summary>
        /// Gets a collection with function declarations.
        /// </summary>
        public IEnumerable<UserDefinedFunctionSymbol> Functions
        {
            // Yields the four function symbols, head, tail, length and append, for declaration
            // alongside the datatype.
            get 
            { 
                yield return this.headFunction;
                yield return this.tailFunction;
                yield return this.lengthFunction;
                yield return this.appendFunction;
            }
        }

        /// <summary>
        /// Gets the value representing the datatype for control channels.
        /// </summary>
        public ValueSymbolType ControlChannelType
        {
            // Returns the option type, not the node datatype, so a channel value may be none.
            get { return this.controlChannelType; }
        }

        /// <summary>
        /// Gets the function symbol that represents the function used to append an element to the end of a control channel.
        /// </summary>
        public UserDefinedFunctionSymbol AppendFunction
        {
            // Its arguments are the channel, the item and the count; its result is a node datatype
            // value.
            get { return this.appendFunction; }
        }

        /// <summary>
        /// Gets the function symbol that represents the function that yields the length of a control channel.
        /// </summary>
        public UserDefinedFunctionSymbol LengthFunction
        {
            get { return this.lengthFunction; }
        }

        /// <summary>
        /// Gets the function symbol that represents the functions that yields the head element of a control channel.
        /// </summary>
        public UserDefinedFunctionSymbol HeadFunction
        {
            get { return this.headFunction; }
        }

        /// <summary>
        /// Gets the function symbol that represents the functions that yields the tail element of a control channel.
        /// </summary>
        public UserDefinedFunctionSymbol TailFunction
        {
            get { return this.tailFunction; }
        }
    }
}
