using System;

namespace Pelrifen.Modularity
{
    /// <summary>
    /// Provides a background text editor, which can be used by analysis engines to temporarily store textual files.  These are not meant to be saved, but provide convenient representation-independent access to the backing storage of the <see cref="ITextDocument"/>.
    /// </summary>
    public interface ITextEditor
    {
        /// <summary>
        /// Notifies changes to the <see cref="Text" /> property.
        /// </summary>
        event EventHandler TextChanged;

        /// <summary>
        /// Gets the current contents of the editor.
        /// </summary>
        string Text { get; }
    }
}
