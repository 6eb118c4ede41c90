/*
 * Tracks placeholder symbols, here called dummies, and the actual symbols they are bound to, and
 * throws a ParsingFailedException when ContainsKey is asked about a dummy that has no binding of
 * the requested type. Dummies are indexed by their ToString() text, and AddDummy, ForProcess and
 * ForFunction bind each indexed dummy of the matching name and category. ForProcess and
 * ForFunction copy the current bindings into a new instance that shares the same dummy set, so an
 * inner scope sees the outer bindings plus its own while the outer instance is left unchanged.
 * Callers go through the two explicit IDictionary views and test ContainsKey before reading the
 * indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelrifen.Expressions;

#nullable enable

namespace Pelrifen.Language
{
    internal class DummySymbolDictionary
        : IDictionary<Symbol, Symbol?>,
          IDictionary<ValueSymbolType, ValueSymbolType?>
    {
        /// <summary>
        /// Every known dummy; the caller's set is stored rather than copied, so it is shared with
        /// the instances built by ForProcess and ForFunction and grows through AddDummy.
        /// </summary>
        private readonly HashSet<object> dummies;
        /// <summary>
        /// Dummies grouped by their ToString() text; several can share a name, such as a value
        /// symbol and a type both printed as "x", and IsInSameCategory tells them apart. Each
        /// instance builds its own index in the constructor.
        /// </summary>
        private readonly Dictionary<string, IList<object>> dummyNameDict;
        /// <summary>
        /// Dummy-to-symbol bindings, typed as object so that one table serves both views; a null
        /// value marks a dummy that is bound to nothing. ForProcess and ForFunction replace this
        /// field through an object initializer, which runs after the constructor.
        /// </summary>
        private Dictionary<object, object?> dict = new Dictionary<object, object?>();

        /// <summary>
        /// Groups the given dummies by name and starts with no bindings.
        /// </summary>
        public DummySymbolDictionary(HashSet<object> dummies)
        {
            if (dummies is null)
            {
                throw new ArgumentNullException(nameof(dummies));
            }
            
            this.dummies = dummies;
            this.dummyNameDict = new Dictionary<string, IList<object>>();
            foreach (var dummy in dummies)
            {
                string name = dummy.ToString();
                if (!this.dummyNameDict.ContainsKey(name))
                {
                    this.dummyNameDict.Add(name, new List<object>());
                }
                this.dummyNameDict[name].Add(dummy);
            }
        }

        /// <summary>
        /// Registers a dummy, then binds it and every indexed dummy of the same name and category
        /// to actualSymbol, overwriting their earlier bindings. Example: with a type dummy "T"
        /// already indexed, adding a second type dummy "T" binds both of them, while a same-named
        /// dummy of another category keeps its binding.
        /// </summary>
        public void AddDummy(object dummy, object? actualSymbol)
        {
            this.dummies.Add(dummy);

            string name = dummy.ToString();
            if (!this.dummyNameDict.ContainsKey(name))
            {
                this.dummyNameDict.Add(name, new List<object>());
            }
            this.dummyNameDict[name].Add(dummy);

            // The category is judged against the new dummy, not against actualSymbol, so
            // actualSymbol may be null or of any kind.
            foreach (var elem in this.dummyNameDict[name])
            {
                if (IsInSameCategory(elem, dummy))
                {
                    this.dict[elem] = actualSymbol;
                }
            }
        }

        /// <summary>
        /// Builds the dictionary for a process body from a copy of the current bindings plus the
        /// process's members. Later collections overwrite earlier ones for the same dummy, and the
        /// parameters, applied last, win over every member collection.
        /// </summary>
        public DummySymbolDictionary ForProcess(ProcessSymbol process)
        {
            var newDict = new Dictionary<object, object?>(this.dict);

            Collect(newDict, process.Actions);
            Collect(newDict, process.ChildProcesses);
            Collect(newDict, process.Constants);
            Collect(newDict, process.Datatypes);
            Collect(newDict, process.Exceptions);
            Collect(newDict, process.Functions);
            Collect(newDict, process.Variables);
            CollectParameters(newDict, process.Parameters);

            // The constructor rebuilds the name index from the shared set, and the initializer
            // then swaps in the prepared bindings, leaving this instance untouched.
            return new DummySymbolDictionary(this.dummies) { dict = newDict };
        }

        /// <summary>
        /// Works like ForProcess, but binds only the function's parameters on top of the copied
        /// bindings.
        /// </summary>
        public DummySymbolDictionary ForFunction(UserDefinedFunctionSymbol function)
        {
            var newDict = new Dictionary<object, object?>(this.dict);
            CollectParameters(newDict, function.Parameters);
            return new DummySymbolDictionary(this.dummies) { dict = newDict };
        }

        /// <summary>
        /// Finds the first of five kinds that obj belongs to (edge label, value symbol, value type,
        /// function, process, tested in that order) and requires replacement to be of the same
        /// kind. An obj of none of these kinds throws InvalidOperationException, so every indexed
        /// dummy that gets compared must be one of them.
        /// </summary>
        private static bool IsInSameCategory(object obj, object replacement)
        {
            if (obj is PelrifenEdgeLabel)
            {
                return replacement is PelrifenEdgeLabel;
            }
            if (obj is ValueSymbol)
            {
                return replacement is ValueSymbol;
            }
            if (obj is ValueSymbolType)
            {
                return replacement is ValueSymbolType;
            }
            if (obj is FunctionSymbol)
            {
                return replacement is FunctionSymbol;
            }
            if (obj is ProcessSymbol)
            {
                return replacement is ProcessSymbol;
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Matches dummies by the parameter's Name but binds them to its Variable, and only when
        /// the dummy's category accepts that Variable; null parameters are skipped.
        /// </summary>
        private void CollectParameters(Dictionary<object, object?> newDict, IEnumerable<NamedParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                if (!(parameter is null))
                {
                    string name = parameter.Name;
                    if (this.dummyNameDict.ContainsKey(name))
                    {
                        foreach (var elem in this.dummyNameDict[name])
                        {
                            if (IsInSameCategory(elem, parameter.Variable))
                            {
                                newDict[elem] = parameter.Variable;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Binds each non-null element to the dummies that share its ToString() text and whose
        /// category the element fits.
        /// </summary>
        private void Collect(Dictionary<object, object?> newDict, IEnumerable<object> elements)
        {
            foreach (var elem in elements)
            {
                if (!(elem is null))
                {
                    var name = elem.ToString();
                    if (this.dummyNameDict.ContainsKey(name))
                    {
                        foreach (var dummy in this.dummyNameDict[name])
                        {
                            if (IsInSameCategory(dummy, elem))
                            {
                                newDict[dummy] = elem;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns quietly for a key that is not a dummy, so ContainsKey just reports false. For a
        /// dummy it throws at the dummy's own location, so every dummy must implement
        /// ISourceElement, or the cast throws InvalidCastException.
        /// </summary>
        private void OnDummyAccess(object key)
        {
            if (!this.dummies.Contains(key))
            {
                return;
            }
            var location = ((ISourceElement)key).Location;
            throw new ParsingFailedException($"Use of undefined symbol \"{key}\".", location);
        }

        #region Symbol

        /// <summary>
        /// True only for a key bound to a non-null Symbol; otherwise OnDummyAccess throws if the
        /// key is a dummy, so a dummy bound to null counts as undefined.
        /// </summary>
        bool IDictionary<Symbol, Symbol?>.ContainsKey(Symbol key)
        {
            if (this.dict.ContainsKey(key) && this.dict[key] is Symbol)
            {
                return true;
            }

            this.OnDummyAccess(key);
            return false;
        }

        Symbol? IDictionary<Symbol, Symbol?>.this[Symbol key]
        {
            // Reads the table directly, so an unbound key throws KeyNotFoundException; test
            // ContainsKey first. The setter stores the value without any category check.
            get { return (Symbol?)this.dict[key]; }
            set { this.dict[key] = value; }
        }

        void IDictionary<Symbol, Symbol?>.Add(Symbol key, Symbol? value)
        {
            throw new NotImplementedException();
        }

        ICollection<Symbol> IDictionary<Symbol, Symbol?>.Keys
        {
            get { throw new NotImplementedException(); }
        }

        bool IDictionary<Symbol, Symbol?>.Remove(Symbol key)
        {
            throw new NotImplementedException();
        }

        bool IDictionary<Symbol, Symbol?>.TryGetValue(Symbol key, out Symbol? value)
        {
            throw new NotImplementedException();
        }

        ICollection<Symbol?> IDictionary<Symbol, Symbol?>.Values
        {
            get { throw new NotImplementedException(); }
        }

        void ICollection<KeyValuePair<Symbol, Symbol?>>.Add(KeyValuePair<Symbol, Symbol?> item)
        {
            throw new NotImplementedException();
        }

        void ICollection<KeyValuePair<Symbol, Symbol?>>.Clear()
        {
            throw new NotImplementedException();
        }

        bool ICollection<KeyValuePair<Symbol, Symbol?>>.Contains(KeyValuePair<Symbol, Symbol?> item)
        {
            throw new NotImplementedException();
        }

        void ICollection<KeyValuePair<Symbol, Symbol?>>.CopyTo(KeyValuePair<Symbol, Symbol?>[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        int ICollection<KeyValuePair<Symbol, Symbol?>>.Count
        {
            get { throw new NotImplementedException(); }
        }

        bool ICollection<KeyValuePair<Symbol, Symbol?>>.IsReadOnly
        {
            get { throw new NotImplementedException(); }
        }

        bool ICollection<KeyValuePair<Symbol, Symbol?>>.Remove(KeyValuePair<Symbol, Symbol?> item)
        {
            throw new NotImplementedException();
        }

        IEnumerator<KeyValuePair<Symbol, Symbol?>> IEnumerable<KeyValuePair<Symbol, Symbol?>>.GetEnumerator()
        {
            throw new NotImplementedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ValueSymbolType

        /// <summary>
        /// Follows the same rule as the Symbol view, but the bound value must be a ValueSymbolType.
        /// </summary>
        bool IDictionary<ValueSymbolType, ValueSymbolType?>.ContainsKey(ValueSymbolType key)
        {
            if (this.dict.ContainsKey(key) && this.dict[key] is ValueSymbolType)
            {
                return true;
            }

            this.OnDummyAccess(key);
            return false;
        }

        ValueSymbolType? IDictionary<ValueSymbolType, ValueSymbolType?>.this[ValueSymbolType key]
        {
            get { return (ValueSymbolType?)this.dict[key]; }
            set { this.dict[key] = value; }
        }

        void IDictionary<ValueSymbolType, ValueSymbolType?>.Add(ValueSymbolType key, ValueSymbolType? value)
        {
            throw new NotImplementedException();
        }

        ICollection<ValueSymbolType> IDictionary<ValueSymbolType, ValueSymbolType?>.Keys
        {
            get { throw new NotImplementedException(); }
        }

        bool IDictionary<ValueSymbolType, ValueSymbolType?>.Remove(ValueSymbolType key)
        {
            throw new NotImplementedException();
        }

        bool IDictionary<ValueSymbolType, ValueSymbolType?>.TryGetValue(ValueSymbolType key, out ValueSymbolType? value)
        {
            throw new NotImplementedException();
        }

        ICollection<ValueSymbolType?> IDictionary<ValueSymbolType, ValueSymbolType?>.Values
        {
            get { throw new NotImplementedException(); }
        }

        void ICollection<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.Add(KeyValuePair<ValueSymbolType, ValueSymbolType?> item)
        {
            throw new NotImplementedException();
        }

        void ICollection<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.Clear()
        {
            throw new NotImplementedException();
        }

        bool ICollection<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.Contains(KeyValuePair<ValueSymbolType, ValueSymbolType?> item)
        {
            throw new NotImplementedException();
        }

        void ICollection<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.CopyTo(KeyValuePair<ValueSymbolType, ValueSymbolType?>[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        int ICollection<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.Count
        {
            get { throw new NotImplementedException(); }
        }

        bool ICollection<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.IsReadOnly
        {
            get { throw new NotImplementedException(); }
        }

        bool ICollection<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.Remove(KeyValuePair<ValueSymbolType, ValueSymbolType?> item)
        {
            throw new NotImplementedException();
        }

        IEnumerator<KeyValuePair<ValueSymbolType, ValueSymbolType?>> IEnumerable<KeyValuePair<ValueSymbolType, ValueSymbolType?>>.GetEnumerator()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
