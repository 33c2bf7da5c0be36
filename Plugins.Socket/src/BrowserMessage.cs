/*
 * Carries one browser report that an extension sends as JSON; DocumentExtension deserializes it
 * and stores it in the DocumentSocketServer caches, keyed by ProcessId when present and otherwise
 * by the lowercased ProcessName.
 */
namespace Plugins.Socket
{
    /// <summary>
    /// Every property is nullable, so a field missing from the JSON stays null instead of taking a
    /// default such as 0 or false, and a message without ProcessId is therefore cached by its
    /// process name. A newer message for the same key replaces the stored instance; it is not
    /// merged with it.
    /// </summary>
    public class BrowserMessage
    {
        /// <summary>
        /// Gets the name of the process.
        /// </summary>
        /// <value>
        /// The name of the process.
        /// </value>
        public string? ProcessName { get; set; }

        /// <summary>
        /// Gets the id of the process.
        /// </summary>
        /// <value>
        /// The id of the process.
        /// </value>
        public int? ProcessId { get; set; }

        /// <summary>
        /// Gets the title of the document.
        /// </summary>
        /// <value>
        /// The title of the document.
        /// </value>
        public string? Title { get; set; }

        /// <summary>
        /// Browser is in incognito mode.
        /// </summary>
        public bool? IsPrivate { get; set; }

        /// <summary>
        /// Browser's url.
        /// </summary>
        public string? Url { get; set; }

        /// <summary>
        /// Gets the type of the document.
        /// </summary>
        /// <value>
        /// The type of the document.
        /// </value>
        public string? DocumentType { get; set; }
        /// <summary>
        /// Gets the document.
        /// </summary>
        /// <value>
        /// The document.
        /// </value>
        public string? Document { get; set; }

        /// <summary>
        /// Gets the name of the document.
        /// </summary>
        /// <value>
        /// The name of the document.
        /// </value>
        public string? DocumentName { get; set; }

        /// <summary>
        /// Gets the name of the document group.
        /// </summary>
        /// <value>
        /// The name of the document group.
        /// </value>
        public string? DocumentGroup { get; set; }
    }
}
