using System.Xml;

namespace Renvinex.Utilities.Settings
{
    /// <summary>
    /// Implemented by a settings class that changes its values' text when saved or loaded, or
    /// reads the elements of properties it no longer has.
    /// </summary>
    public interface ISettingConverter
    {
        /// <summary>The text to save for the property's value text.</summary>
        string FormatOnSave(string propertyName, string text);

        /// <summary>The value text for the loaded text of the property.</summary>
        string FormatOnLoad(string propertyName, string text);

        /// <summary>
        /// Called at the element of a property that the class does not have; must read past the
        /// element (e.g. with <see cref="XmlReaderExtensions.SkipElementTree"/>).
        /// </summary>
        void PropertyMissing(string propertyName, XmlReader reader);
    }
}
