using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Manages a set of unique names.
    /// </summary>
    public sealed class UniqueNameSet
    {
        /// <summary>
        /// Represents a category.
        /// </summary>
        private class Category
        {
            /// <summary>
            /// The type to which the category maps to.
            /// </summary>
            public object MappedTo;

            /// <summary>
            /// The actual names.
            /// </summary>
            public Dictionary<object, String> Entries;

            /// <summary>
            /// The occupied names.
            /// </summary>
            public HashSet<String> Names;

            /// <summary>
            /// The naming scheme for objects.
            /// </summary>
            public Func<object, string> NamingScheme;
        }

        /// <summary>
        /// The strings for joining the suffice.
        /// </summary>
        private readonly string suffixSeparator;

        /// <summary>
        /// The string for terminating the suffix.
        /// </summary>
        private readonly string suffixTerminator;

        /// <summary>
        /// The set of reserved names.
        /// </summary>
        private readonly HashSet<string> reservedWords;

        /// <summary>
        /// The categories and their senses.
        /// </summary>
        private readonly Dictionary<object, Category> categories;

        /// <summary>
        /// Initializes a new instance of the UniqueNameSet class.
        /// </summary>
        /// <param name="reservedWords">The initial set of reserved words.</param>
        /// <param name="suffixSeparator">The string for join suffixes.</param>
        /// <param name="suffixTerminator">The string for terminating suffixes.</param>
        public UniqueNameSet(HashSet<string> reservedWords = null, string suffixSeparator = "_", string suffixTerminator = "")
        {
            // Null arguments fall back to the defaults, so suffixed names look like "x_1" unless
            // the caller chose otherwise.
            this.suffixSeparator = suffixSeparator ?? "_";
            this.suffixTerminator = suffixTerminator ?? String.Empty;
            this.categories = new Dictionary<object, Category>();
            this.reservedWords = reservedWords ?? new HashSet<string>();
        }

        /// <summary>
        /// Initializes a new instance of the UniqueNameSet class.
        /// </summary>
        /// <param name="categories">The categories.</param>
        /// <param name="reservedWords">The set of reserved words.</param>
        private UniqueNameSet(Dictionary<object, UniqueNameSet.Category> categories, HashSet<string> reservedWords)
        {
            // Used only by GetNestedScope. Separator and terminator are not set here, so they stay
            // null in a nested scope and suffixes then have no separator, for example "x1".
            this.categories = categories;
            this.reservedWords = reservedWords;
        }

        /// <summary>
        /// Creates a nested naming scope that does not overwrite names.
        /// </summary>
        /// <param name="scopedCategories">The categories that are being scoped.</param>
        /// <returns>A new unique name set.</returns>
        public UniqueNameSet GetNestedScope(params object[] scopedCategories)
        {
            var newCategories = new Dictionary<object, Category>();
            foreach (var key in this.categories.Keys)
            {
                Category cat = this.categories[key];
                // Scoped categories are copied, so names added in the nested scope do not leak
                // back. Other categories are shared by reference, so names added there do show in
                // the parent.
                if (scopedCategories.Contains(key))
                {
                    cat = new Category { MappedTo = cat.MappedTo, Entries = new Dictionary<object, string>(cat.Entries), Names = new HashSet<string>(cat.Names), NamingScheme = cat.NamingScheme };
                }
                newCategories.Add(key, cat);
            }
            return new UniqueNameSet(newCategories, this.reservedWords);
        }

        /// <summary>
        /// Gets the unique name of an entry. If the entry doesn't already have a name, a new (unique) name is generated and assigned.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="value">The entry.</param>
        /// <param name="desiredName">Optional desired name.</param>
        /// <returns>The unique name of the entry.</returns>
        public string GetName(object category, object value, string desiredName = null)
        {
            var cat = this.categories[category];
            // The naming scheme comes from the requested category, but the names themselves are
            // stored in the final category after following MappedTo links. A mapping cycle would
            // loop forever.
            var namingScheme = cat.NamingScheme;
            while (cat.MappedTo != null)
            {
                cat = this.categories[cat.MappedTo];
            }
            if (cat.Entries.ContainsKey(value))
            {
                return cat.Entries[value];
            }
            else
            {
                // Clashes with taken or reserved names are settled by counting up from 1, as in
                // "x", then "x_1", then "x_2". The first free one is kept for good.
                desiredName = desiredName ?? namingScheme(value);
                var name = desiredName;
                int j = 0;
                while (cat.Names.Contains(name) || reservedWords.Contains(name))
                {
                    name = desiredName + suffixSeparator + (++j).ToString(CultureInfo.InvariantCulture) + suffixTerminator;
                }
                cat.Names.Add(name);
                cat.Entries.Add(value, name);
                return name;
            }
        }

        /// <summary>
        /// Adds a category.
        /// </summary>
        /// <param name="category">The category key.</param>
        /// <param name="namingScheme">An optional naming scheme.</param>
        public void AddCategory(object category, Func<object, string> namingScheme = null)
        {
            // Throws on a duplicate key; AssertCategory is the form that tolerates an existing
            // category. Without a given scheme, names default to the object's ToString.
            this.categories.Add(category, new Category { Entries = new Dictionary<object, string>(), Names = new HashSet<string>(), NamingScheme = namingScheme ?? ((obj) => obj.ToString()) });
        }

        /// <summary>
        /// Adds a category if not already existing.
        /// </summary>
        /// <param name="category">The category key.</param>
        /// <param name="namingScheme">An optional naming scheme.</param>
        public void AssertCategory(object category, Func<object, string> namingScheme = null)
        {
            if (!this.categories.ContainsKey(category))
            {
                this.AddCategory(category, namingScheme);
            }
        }

        /// <summary>
        /// Redirects name lookups from one category to another.
        /// </summary>
        public void MapCategoryTo(object originalCategory, object actualCategory)
        {
            if (object.Equals(originalCategory,actualCategory))
                return;
            AssertCategory(actualCategory);
            var actual = this.categories[actualCategory];
            var orig = this.categories[originalCategory];
            // Mapping again to the same target is a no-op, but remapping to a different target
            // throws, because the entries have already moved.
            if (object.Equals(actualCategory,orig.MappedTo))
                return;
            if (orig.MappedTo != null)
                throw new InvalidOperationException();
            orig.MappedTo = actualCategory;
            while (actual.MappedTo != null)
            {
                actual = this.categories[actual.MappedTo];
            }
            // Names and entries move into the target, so objects named before the mapping keep
            // their names. Duplicate entries between the two categories are handled by
            // Utilities.AddAll.
            actual.Names.UnionWith(orig.Names);
            orig.Names.Clear();
            Utilities.AddAll(actual.Entries, orig.Entries);
            orig.Entries.Clear();
        }

        /// <summary>
        /// Asserts that an object has a specific name. Throws an <see cref="System.InvalidOperationException"/>
        /// otherwise.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="value">The object to check.</param>
        /// <param name="desiredName">The name.</param>
        public void AssertName(object category, object value, string desiredName = null)
        {
            if (desiredName == null)
            {
                desiredName = value.ToString();
            }
            var name = this.GetName(category, value, desiredName);
            // A mismatch means the desired name was already taken by another object or is
            // reserved, or the object already had a different name.
            if (desiredName != name)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets the collection of categories.
        /// </summary>
        public IEnumerable<object> Categories
        {
            get { return this.categories.Keys; }
        }
    }
}
