/*
 * Converts settings objects to and from XML rooted at a Configuration element by walking their
 * public writable properties through TypeDescriptor. On save, SerializePropertiesOrValue recurses:
 * collections become one element per item named after the item's type, objects with writable
 * properties become one element per property, and leaf values become text, optionally reformatted
 * by an ISettingConverter and encrypted with a key derived from an EncryptedAttribute and passed
 * down to nested values. On load, Deserialize first resets properties to their
 * DefaultValueAttribute values, then DeserializePropertiesOrValue matches element names back to
 * properties, collection items or leaf values, decrypting and converting text. Most conversion and
 * assignment failures on single values are logged and skipped rather than thrown. Both directions
 * derive encryption keys the same way, so the two sides must change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Settings.Attributes;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.Settings
{
    /// <summary>
    /// Facility methods to serialize and deserialize types.
    /// </summary>
    public static class SettingsSerializer
    {
        /// <summary>
        /// Standard encoding for serialized XML data.
        /// </summary>
        public static readonly Encoding DEFAULT_ENCODING = Encoding.UTF8;

        /// <summary>
        /// Shared by every method here; message texts come from Resources, and per-value failures
        /// during loading are reported through it instead of being thrown.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region Serialization

        /// <summary>
        /// String form of Serialize with only modified properties written and indented output.
        /// </summary>
        internal static string Serialize( object instance )
        {
            // 2048 is only the starting capacity; the stream grows as the writer needs.
            using ( var outputStream = new MemoryStream( 2048 ) )
            {
                Serialize( instance, outputStream, false, true );
                // Decodes the buffered bytes with DEFAULT_ENCODING, the same encoding the writer
                // was given, so the text matches what was written.
                return outputStream.ContentsAsString( DEFAULT_ENCODING );
            }
        }


        /// <summary>
        /// Serialize the given object to the specified output stream.
        /// </summary>
        /// <param name="instance">The instance to serialize.</param>
        /// <param name="output">The output stream to write serialized data to.</param>
        public static void Serialize( object instance, Stream output, bool serializeAll = false, bool humanReadable = true )
        {
            // Indent and NewLineOnAttributes both follow humanReadable; Deserialize sets
            // IgnoreWhitespace, so compact and indented output read back alike.
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = DEFAULT_ENCODING, Indent = humanReadable, NewLineOnAttributes = humanReadable };
            // XmlWriterSettings.CloseOutput is left at its default of false, so disposing the
            // writer leaves the caller's stream open; the string overload relies on this to read
            // the MemoryStream afterwards.
            using ( XmlWriter writer = XmlWriter.Create( output, settings ) )
            {
                writer.WriteStartElement( "Configuration" );
                // Written in RFC 1123 "R" format in UTC; on load ReadStartElement consumes the
                // root with its attributes, so this value is never read back.
                writer.WriteAttributeString( "lastModified", DateTime.UtcNow.ToString( "R" ) );
                // The root gets no name and no key, so it is never formatted by name or encrypted
                // itself; the instance, if it implements ISettingConverter, becomes the converter
                // for every nested level.
                SerializePropertiesOrValue( instance, null, null, instance as ISettingConverter, writer, serializeAll );
                writer.WriteEndElement();
                // Pushes any buffered output into the stream before the writer is disposed.
                writer.Flush();
            }
        }

        /// <summary>
        /// Write the given instance values to the provided XML writer as a sequence of nodes.
        /// </summary>
        /// <param name="instance">The instance to serialize.</param>
        /// <param name="writer">The XML writer to write serialized data to.</param>
        private static void SerializePropertiesOrValue( object instance, XmlWriter writer )
        {
            // Same walk as the full overload with no property name, no key and only modified
            // properties written.
            SerializePropertiesOrValue( instance, null, null, instance as ISettingConverter, writer, false );
        }

        /// <summary>
        /// Write the given instance values to the provided XML writer as a sequence of nodes.
        /// </summary>
        /// <param name="instance">The instance to serialize.</param>
        /// <param name="name">The name of the bound property if known; otherwise specify <c>null</c>.</param>
        /// <param name="encryptionKey">If specified, the key used to encrypt the serialized value using AES-CBC.</param>
        /// <param name="converter">The converter used to format values when access is required by name.</param>
        /// <param name="writer">The XML writer to write serialized data to.</param>
        /// <param name="serializeAll">Whether all properties should be serialized or just those that have been modified from defaults</param>
        private static void SerializePropertiesOrValue( object instance, string name, byte[] encryptionKey, ISettingConverter converter, XmlWriter writer, bool serializeAll )
        {
            // A null value writes nothing, so a null property becomes an empty element; on load an
            // empty element yields null text, which is then assigned.
            if ( instance == null ) return;

            // Handle collection types
            var collection = instance is string || instance is byte[] ? null : instance as IEnumerable;
            // string and byte[] implement IEnumerable but are kept out of this branch so each is
            // written as one text value.
            if ( collection != null )
            {
                Type collectionType = instance.GetType();
                // Declared element type: generic arguments for generic collections, GetElementType
                // for arrays; for a non-generic, non-array collection this yields null and the
                // fallback below applies.
                Type[] collectionArgs = collectionType.IsGenericType ? collectionType.GetGenericArguments() : new Type[] { collectionType.GetElementType() };
                foreach ( var item in collection )
                {
                    // Non-null items are named by their runtime type, so a List<object> holding 5
                    // writes an Int32 element; null items use the declared element type, or Object
                    // when none is known. On load only elements named after the declared element
                    // type are read back.
                    Type itemType = item != null ?
                        item.GetType() :
                        collectionArgs[ 0 ] ?? typeof( object );
                    writer.WriteStartElement( itemType.Name );
                    // The item's type name is passed as the name, so FormatOnSave sees it for
                    // primitive items, and the inherited key encrypts items of an encrypted
                    // collection.
                    SerializePropertiesOrValue( item, itemType.Name, encryptionKey, converter, writer, serializeAll );
                    writer.WriteEndElement();
                }
                return;
            }

            // Check all public properties
            bool serializedProperty = false;

            // Read-only properties are left out since they could not be set again on load;
            // ordering by name keeps element order stable between saves.
            var properties =
               from descriptor in TypeDescriptor.GetProperties( instance ).Cast<PropertyDescriptor>()
               where !descriptor.IsReadOnly
               orderby descriptor.Name
               select descriptor;
            foreach ( var property in properties )
            {
                // Set before any filtering, so an object with at least one writable property is
                // never written as a plain leaf value, even if every property is then skipped.
                serializedProperty = true;

                // Check attributes
                XmlIgnoreAttribute ignore = null;
                AlwaysSerializeAttribute always = null;
                RequiredAttribute required = null;
                DefaultValueAttribute defaultValue = null;
                DescriptionAttribute description = null;
                EncryptedAttribute encrypted = null;
                AttributeCollection attributes = property.Attributes;
                foreach ( object attribute in attributes )
                {
                    // Reassigned on every pass, so it stays non-null after the loop only when the
                    // break fired on an XmlIgnoreAttribute; the other attributes keep their first
                    // match.
                    ignore = attribute as XmlIgnoreAttribute;
                    if ( ignore != null )
                        break;
                    if ( always == null )
                        always = attribute as AlwaysSerializeAttribute;
                    if ( required == null )
                        required = attribute as RequiredAttribute;
                    if ( defaultValue == null )
                        defaultValue = attribute as DefaultValueAttribute;
                    if ( description == null )
                        description = attribute as DescriptionAttribute;
                    if ( encrypted == null )
                        encrypted = attribute as EncryptedAttribute;
                }
                if ( ignore != null )
                    continue;

                // Check whether value should be serialized
                var value = property.GetValue( instance );
                // Without serializeAll or AlwaysSerialize, a value is written only when it differs
                // from its default; ShouldSerializeValue makes that check against
                // DefaultValueAttribute or a ShouldSerialize method.
                if ( !serializeAll && always == null )
                {
                    if ( !property.ShouldSerializeValue( instance ) )
                        continue;
                    // A second default check after formatting: if FormatOnSave turns the current
                    // value into exactly the text of the default, the property is skipped too.
                    if ( converter != null && defaultValue != null && defaultValue.Value != null )
                    {
                        string formatted = converter.FormatOnSave( property.Name, value.ConvertToString() );
                        if ( formatted != null && formatted.Equals( defaultValue.Value.ToString() ) )
                            continue;
                    }
                }

                // Write value
                writer.WriteStartElement( property.Name );

                // Handle "choices"
                if ( property.Converter.GetStandardValuesSupported() )
                {
                    // Standard values from the property's TypeConverter, such as enum names, are
                    // written as a choices list for readers of the file; loading ignores this
                    // attribute.
                    ICollection standardValues = property.Converter.GetStandardValues();
                    if ( standardValues != null )
                    {
                        writer.WriteAttributeString( "choices", standardValues.ToCSV() );
                    }
                }

                // Handle setting encryption
                byte[] encryptionKeyForProperty;
                if ( encrypted != null )
                {
                    // On load, a property is decrypted only when this marker is present and the
                    // property still carries EncryptedAttribute.
                    writer.WriteAttributeString( "encrypted", "true" );

                    // An empty or missing Key falls back to GetEncryptionKey; the chosen text is
                    // hashed with ToSHA256Hash over its UTF-8 bytes, giving the byte key used for
                    // AES-CBC.
                    string key = encrypted.Key;
                    if ( String.IsNullOrEmpty( key ) )
                        key = GetEncryptionKey( property );
                    encryptionKeyForProperty = key.ToUtf8().ToSHA256Hash();
                }
                else
                {
                    // Inherits the enclosing key, so every value nested under an encrypted
                    // property, including collection items, is encrypted with the parent's key.
                    encryptionKeyForProperty = encryptionKey;
                }

                // Handle "default" attribute
                if ( defaultValue != null && defaultValue.Value != null && encryptionKeyForProperty == null )
                {
                    // The default is omitted whenever a key applies, so encrypted elements never
                    // carry a plain default beside their ciphertext; on load this attribute is
                    // compared against the element text.
                    writer.WriteAttributeString( "default", defaultValue.Value.ToString() );
                }

                // Handle description
                if ( description != null )
                {
                    // Informational only; loading does not read the description back.
                    writer.WriteAttributeString( "description", description.Description );
                }

                // Handle value
                SerializePropertiesOrValue( value, property.Name, encryptionKeyForProperty, converter, writer, serializeAll );

                // Closes the property element after the recursive call has written its children or
                // text.
                writer.WriteEndElement();
            }
            // Objects with writable properties end here; only leaf values continue below.
            if ( serializedProperty )
                return;

            // Not a class with at least one property; just serialize the instance.
            string text = instance is DateTime ?
                ( ( DateTime )instance ).ToString( "s" ) :
                instance.ConvertToString();
            // Only named values are passed through FormatOnSave, so the root object itself is
            // never formatted.
            if ( converter != null && name != null )
            {
                text = converter.FormatOnSave( name, text );
            }
            // Text is converted to UTF-8, encrypted with EncryptWithAesCBC and stored as Base64 so
            // the ciphertext fits in XML text; null text is neither encrypted nor written.
            if ( encryptionKey != null && text != null )
            {
                byte[] utf8Bytes = text.ToUtf8();
                byte[] encryptedBytes = utf8Bytes.EncryptWithAesCBC( encryptionKey );
                text = encryptedBytes.ToBase64();
            }
            if ( text != null )
            {
                // WriteString escapes XML special characters, so any value text is written safely.
                writer.WriteString( text );
            }
        }

        #endregion

        #region Deserialization

        /// <summary>
        /// Read XML data from the specified input stream and deserialize it into a new object of the given type.
        /// </summary>
        /// <typeparam name="T">The type of object to deserialize from the stream.</typeparam>
        /// <param name="input">The input stream to read serialized XML data from.</param>
        /// <returns>The deserialized object.</returns>
        public static T Deserialize<T>( Stream input ) where T : class, new()
        {
            // Starts from a fresh instance and applies defaults before reading, through the
            // instance overload.
            return Deserialize( new T(), input );
        }

        /// <summary>
        /// Read XML data from the specified input stream and deserialize it into the given object instance.
        /// </summary>
        /// <typeparam name="T">The type of object to deserialize into.</typeparam>
        /// <param name="instance">The instance to deserialize values into.</param>
        /// <param name="input">The input stream to read serialized XML data from.</param>
        public static T Deserialize<T>( T instance, Stream input, bool firstResetToDefaults = true, bool hasStartAndEndElements = true ) where T : class
        {
            // Serialization leaves out properties that equal their defaults, so resetting first
            // gives those properties their defaults instead of keeping whatever the instance held.
            if ( firstResetToDefaults )
            {
                ResetPropertiesToDefaults( instance );
            }

            // Fragment conformance lets a caller pass content without a document wrapper;
            // comments, processing instructions and whitespace are skipped so the reader only sees
            // elements and text.
            XmlReaderSettings settings = new XmlReaderSettings()
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                ValidationType = ValidationType.None
            };
            // The reader is disposed after loading; CloseInput defaults to false, so the caller's
            // stream stays open.
            using ( XmlReader reader = XmlReader.Create( input, settings ) )
            {
                // MoveToContent skips the XML declaration; an empty root such as a self-closing
                // Configuration element, or input with no element, returns the reset instance
                // unchanged.
                if ( reader.MoveToContent() == XmlNodeType.Element && !reader.IsEmptyElement )
                {
                    // An object variable is needed for the ref parameter, and the recursion may
                    // replace it, for example with a new array.
                    object copy = instance;
                    try
                    {
                        // Set hasStartAndEndElements to false when the stream holds property
                        // elements directly, with no wrapping root to consume.
                        if ( hasStartAndEndElements )
                        {
                            reader.ReadStartElement();
                        }
                        // Reads every property element until the root's end element.
                        DeserializePropertiesOrValue( reader, ref copy );
                        if ( hasStartAndEndElements )
                        {
                            reader.ReadEndElement();
                        }
                    }
                    catch ( XmlException xmlEx )
                    {
                        logger.Log( LogLevel.Error, xmlEx, Resources.Config_Invalid_Xml_format );
                    }
                    return ( T )copy;
                }
            }

            return instance;
        }

        /// <summary>
        /// Reset all given properties to their default value as specified in <see cref="DefaultValueAttribute"/>.
        /// </summary>
        /// <typeparam name="T">The type of object to reset.</typeparam>
        /// <param name="instance">The settings instance to reset to defaults.</param>
        private static void ResetPropertiesToDefaults<T>( T instance ) where T : class
        {
            // An instance that implements ISettingConverter also reformats its own defaults
            // through FormatOnLoad below.
            var converter = instance as ISettingConverter;
            var properties = TypeDescriptor.GetProperties( instance );
            foreach ( PropertyDescriptor property in properties )
            {
                // Read-only properties are skipped, as they are in serialization.
                if ( property.IsReadOnly )
                    continue;

                // Get attributes
                XmlIgnoreAttribute ignore = null;
                DefaultValueAttribute defaultValue = null;
                AttributeCollection attributes = property.Attributes;
                foreach ( object attribute in attributes )
                {
                    ignore = attribute as XmlIgnoreAttribute;
                    if ( ignore != null )
                        break;
                    if ( defaultValue == null )
                        defaultValue = attribute as DefaultValueAttribute;
                }
                // XmlIgnore properties keep their current values.
                if ( ignore != null )
                    continue;

                // Check whether property has no default value
                if ( defaultValue == null || defaultValue.Value == null )
                {
                    // Properties with no default, or a null default, are delegated to
                    // PropertyDescriptor.ResetValue.
                    property.ResetValue( instance );
                    continue;
                }

                // Convert value to XML
                var value = defaultValue.Value;
                // Defaults go through FormatOnLoad just as loaded text does, so a default and a
                // value read from the file are formatted alike: value to invariant string,
                // FormatOnLoad, then back to the property type.
                if ( converter != null )
                {
                    var propertyConverter = property.Converter;

                    // Handle array converter case
                    if ( propertyConverter is ArrayConverter )
                    {
                        var propertyValue = value as IEnumerable;
                        if ( propertyValue != null )
                        {
                            var itemType = propertyValue.GetType().GetElementType();
                            propertyConverter = TypeDescriptor.GetConverter( itemType );
                            var collection = new ArrayList();
                            foreach ( var item in propertyValue )
                            {
                                string itemText = converter.FormatOnLoad( property.Name, propertyConverter.ConvertToInvariantString( item ) );
                                collection.Add( propertyConverter.ConvertFromInvariantString( itemText ) );
                            }
                            value = collection.ToArray( itemType );
                        }
                    }
                    else
                    {
                        // Non-array defaults take one round trip through the property's own
                        // converter.
                        string text = converter.FormatOnLoad( property.Name, propertyConverter.ConvertToInvariantString( value ) );
                        value = propertyConverter.ConvertFromInvariantString( text );
                    }
                }

                // Set default value
                property.SetValue( instance, value );
            }
        }

        /// <summary>
        /// Read the given instance values from the provided XML reader as a sequence of nodes.
        /// </summary>
        /// <param name="reader">The XML reader to read data from.</param>
        /// <param name="instance">The instance to deserialize into; may be <c>null</c>.</param>
        private static void DeserializePropertiesOrValue( XmlReader reader, ref object instance )
        {
            // Starts loading with the instance as its own converter, no key, its runtime type and
            // no single-element limit.
            DeserializePropertiesOrValue( reader, instance as ISettingConverter, null, ref instance, null, false );
        }

        /// <summary>
        /// Read the given instance values from the provided XML reader as a sequence of nodes.
        /// </summary>
        /// <param name="reader">The XML reader to read data from.</param>
        /// <param name="converter">The converter instance used to match properties when property data is missing.</param>
        /// <param name="encryptionKey">If specified, the key used to decrypt the serialized value using AES-CBC.</param>
        /// <param name="instance">The instance to deserialize into; may be <c>null</c>.</param>
        /// <param name="instanceType">The type of the instance to deserialize into; if unspecified, the current type of the instance is used.</param>
        /// <param name="singleElementOnly">Whether or not to only read the current element</param>
        /// <returns>The deserialized object.</returns>
        private static void DeserializePropertiesOrValue( XmlReader reader, ISettingConverter converter, byte[] encryptionKey, ref object instance, Type instanceType, bool singleElementOnly )
        {
            // Check type to deserialize into
            if ( instanceType == null )
            {
                // The type comes from the instance when none is given; a null instance with no
                // type throws. Primitive collection items pass their type explicitly so they can
                // start as null.
                if ( instance != null )
                {
                    instanceType = instance.GetType();
                }
                else
                {
                    throw new ArgumentNullException( "instance" );
                }
            }

            /// Check for simple node with no elements
            if ( reader.NodeType == XmlNodeType.Text )
            {
                string text = reader.ReadString();
                try
                {
                    instance = TypeDescriptor.GetConverter( instanceType ).ConvertFromInvariantString( text );
                }
                catch ( Exception ex )
                {
                    logger.Debug( Resources.Exception_while_deserializing_property_or_value_x_from_settings_file_y.FormatWith( text, ex.Message ) );
                }
                return;
            }

            // Used to look up properties by element name; the list is filled per property element
            // with its attributes.
            var descriptors = TypeDescriptor.GetProperties( instanceType );
            var attributes = new SortedList<string, string>( 8 );
            var interfaces = instanceType.GetInterfaces();
            // Mirrors the serializer's rule: string and byte[] are leaf values, other IEnumerable
            // types are read as collections.
            bool isCollection = instanceType != typeof( string ) && instanceType != typeof( byte[] ) && Array.IndexOf( interfaces, typeof( IEnumerable ) ) >= 0;
            // Items are gathered here first and copied into the real collection after the loop.
            var collection = isCollection ? new ArrayList( 32 ) : null;
            Type[] collectionArgs = null;
            if ( collection != null )
            {
                // Arrays use their element type and generic collections their generic arguments;
                // any other collection cannot be typed, so its subtree is skipped with a warning
                // and the instance stays as it is.
                if ( instanceType.IsArray )
                {
                    collectionArgs = new Type[] { instanceType.GetElementType() };
                }
                else if ( instanceType.IsGenericType )
                {
                    collectionArgs = instanceType.GetGenericArguments();
                }
                else
                {
                    logger.Warn( Resources.Config_Unable_to_deserialize_child_nodes_for_x, reader.Name );
                    reader.SkipElementTree();
                    return;
                }
            }

            /// Read properties
            while ( reader.NodeType == XmlNodeType.Element )
            {
                string name = reader.Name;
                logger.Trace( Resources.Reading_property_x, name );

                if ( collection != null )
                {
                    // Collection case - only add collection items
                    Type itemType = collectionArgs[ 0 ];
                    // Items must be named after the declared element type's short Name, as the
                    // serializer writes them; other elements are warned about and skipped.
                    if ( itemType.Name.Equals( name ) )
                    {
                        // Primitives and strings recurse with a null instance and
                        // singleElementOnly set; with no matching descriptor the value branch
                        // reads one element and returns its converted value through itemInstance.
                        bool itemTypePrimitive = itemType.IsPrimitive || itemType == typeof( string );
                        if ( itemTypePrimitive )
                        {
                            object itemInstance = null;
                            DeserializePropertiesOrValue( reader, converter, encryptionKey, ref itemInstance, itemType, true );
                            collection.Add( itemInstance );
                        }
                        else
                        {
                            // Captured before ReadStartElement because an empty element is
                            // consumed entirely and has no end element to read, so ReadEndElement
                            // is skipped for it.
                            bool emptyItem = reader.IsEmptyElement;
                            reader.ReadStartElement();
                            // Needs a value type or a parameterless constructor; decimal or
                            // DateTime items, for example, start at their default and then read
                            // their text through the text branch above.
                            object itemInstance = Activator.CreateInstance( itemType );
                            if ( !emptyItem )
                                DeserializePropertiesOrValue( reader, converter, encryptionKey, ref itemInstance, itemType, false );
                            collection.Add( itemInstance );
                            if ( !emptyItem )
                                reader.ReadEndElement();
                        }
                        // The reader is already past the item, so the next sibling is examined.
                        continue;
                    }
                    logger.Warn( Resources.Config_Unable_to_deserialize_item_into_collection_x_expected_but_y_found, itemType.Name, name );
                    reader.SkipElementTree();
                }
                else
                {
                    // Property names are matched case-sensitively; an unknown name gives null.
                    var descriptor = descriptors[ name ];
                    // For an element with no matching property, PropertyMissing receives the
                    // reader and must move it past the element, otherwise the loop would read the
                    // same element again.
                    if ( descriptor == null && instance != null )
                    {
                        // Property missing
                        logger.Warn( Resources.Config_Property_x_no_longer_exists, name );
                        if ( converter != null )
                        {
                            converter.PropertyMissing( name, reader );
                        }
                        else
                        {
                            reader.SkipElementTree();
                        }
                    }
                    else
                    {
                        // Read element
                        int elementDepth = reader.Depth;

                        /// Read attributes
                        attributes.Clear();
                        // Collects this element's attributes; only encrypted and default are used
                        // below.
                        reader.ReadAttributes( attributes );

                        /// Determine encryption
                        byte[] encryptionKeyForProperty = null;
                        // Decrypts only when the file marks the value encrypted and the property
                        // still has EncryptedAttribute; the key is derived the same way as when
                        // saving.
                        if ( descriptor != null && attributes.ValueEquals( "encrypted", "true" ) )
                        {
                            var encrypted = descriptor.Attributes[ typeof( EncryptedAttribute ) ] as EncryptedAttribute;
                            if ( encrypted != null )
                            {
                                string key = encrypted.Key;
                                if ( String.IsNullOrEmpty( key ) )
                                    key = GetEncryptionKey( descriptor );
                                encryptionKeyForProperty = key.ToUtf8().ToSHA256Hash();
                            }
                        }
                        // Otherwise any key inherited from an enclosing encrypted property
                        // applies.
                        if ( encryptionKeyForProperty == null )
                            encryptionKeyForProperty = encryptionKey;

                        /// Read value
                        string text;
                        // Captured before Read, since after Read the reader is on the following
                        // node; an empty element has no end element and yields null text.
                        bool empty = reader.IsEmptyElement;
                        reader.Read();
                        if ( empty )
                        {
                            text = null;
                        }
                        else
                        {
                            if ( descriptor != null )
                            {
                                // Check for complex type deserialization
                                if ( reader.NodeType == XmlNodeType.EndElement || ( reader.NodeType == XmlNodeType.Element && reader.Depth > elementDepth ) )
                                {
                                    // Deserialize complex value
                                    var complexValue = descriptor.GetValue( instance );
                                    // A missing value is created only when the property type is
                                    // concrete with a parameterless constructor; otherwise the
                                    // recursion works from a null value.
                                    if ( complexValue == null && !descriptor.PropertyType.IsAbstract && descriptor.PropertyType.GetConstructor( Type.EmptyTypes ) != null )
                                        complexValue = Activator.CreateInstance( descriptor.PropertyType );
                                    DeserializePropertiesOrValue( reader, converter, encryptionKeyForProperty, ref complexValue, descriptor.PropertyType, false );
                                    try
                                    {
                                        // The value is assigned back because the recursion may
                                        // have replaced it, for example with a new array.
                                        descriptor.SetValue( instance, complexValue );
                                    }
                                    catch ( Exception ex )
                                    {
                                        logger.Warn( ex, Resources.Unable_to_set_value_for_property_x.FormatWith( descriptor.Name ) );
                                    }
                                    // Consumes the end tag of the property element before moving
                                    // on to the next sibling.
                                    reader.ReadEndElement();

                                    /// Read next element
                                    continue;
                                }
                            }

                            // Deserialize simple value
                            text = reader.ReadString();
                            reader.ReadEndElement();
                        }

                        /// Decrypt text
                        if ( !String.IsNullOrEmpty( text ) && encryptionKeyForProperty != null )
                        {
                            try
                            {
                                byte[] encryptedBytes = Convert.FromBase64String( text );
                                byte[] utf8Bytes = encryptedBytes.DecryptWithAesCBC( encryptionKeyForProperty );
                                text = utf8Bytes.FromUtf8();
                            }
                            catch ( Exception )
                            {
                                if ( descriptor != null )
                                    logger.Warn( Resources.Unable_to_decrypt_value_for_property_x, descriptor.Name );
                                else
                                    logger.Warn( Resources.Unable_to_decrypt_x, text );
                            }
                        }

                        /// Format text
                        if ( converter != null )
                        {
                            // FormatOnLoad is called with the element name for every value,
                            // including null text.
                            text = converter.FormatOnLoad( name, text );
                        }

                        /// Convert value
                        object value = null;
                        bool converted = true;
                        if ( text != null )
                        {
                            // Text equal to the written default attribute is replaced by the
                            // instance's current value, so the property keeps what it already
                            // holds, such as the default set by ResetPropertiesToDefaults.
                            if ( descriptor != null && attributes.ValueEquals( "default", text ) )
                            {
                                // Use original value
                                var original = descriptor.GetValue( instance );
                                text = original == null ? null : original.ConvertToString();
                            }
                            // instanceType is the type being read, not the property type; this
                            // branch serves string values read with no descriptor, such as string
                            // collection items.
                            if ( instanceType == typeof( string ) )
                            {
                                value = text;
                            }
                            else if ( descriptor != null && descriptor.PropertyType == typeof( Version ) )
                            {
                                try
                                {
                                    value = new Version( text );
                                }
                                catch ( Exception )
                                {
                                    converted = false;
                                    logger.Warn( Resources.Unable_to_convert_value_x_to_a_valid_property_value, text );
                                }
                            }
                            else
                            {
                                // Uses the property's converter, or the item type's converter when
                                // there is no descriptor; invariant culture keeps numbers and
                                // dates independent of the machine's locale.
                                var propertyConverter = descriptor != null ? descriptor.Converter : TypeDescriptor.GetConverter( instanceType );
                                try
                                {
                                    value = propertyConverter.ConvertFromInvariantString( text );
                                }
                                catch ( Exception )
                                {
                                    converted = false;
                                    logger.Warn( Resources.Unable_to_convert_value_x_to_a_valid_property_value, text );
                                }
                            }
                        }
                        // A value that failed to convert is never assigned, so the property keeps
                        // its reset or previous value; null text with a descriptor assigns null.
                        if ( descriptor != null )
                        {
                            try
                            {
                                if ( converted )
                                    descriptor.SetValue( instance, value );
                            }
                            catch ( Exception )
                            {
                                logger.Warn( Resources.Unable_to_set_property_x_to_value_y, descriptor.Name, text );
                            }
                        }
                        else
                        {
                            // With no descriptor the converted value becomes the instance itself,
                            // which is how a primitive collection item is returned.
                            instance = value;
                        }

                        // Primitive items read exactly one element, leaving the reader on the next
                        // sibling for the collection loop.
                        if ( singleElementOnly )
                        {
                            break;
                        }
                    }
                }
            }

            /// Finish collection
            if ( collection != null )
            {
                if ( instanceType.IsArray )
                {
                    // An existing array is reused only when its length matches; for example, an
                    // existing int[3] with two items read is replaced by a new int[2].
                    if ( instance == null || ( ( Array )instance ).Length != collection.Count )
                    {
                        // Create new array
                        instance = Array.CreateInstance( collectionArgs[ 0 ], collection.Count );
                    }
                    // Items are copied in file order, replacing the array's previous contents.
                    collection.CopyTo( ( Array )instance );
                    return;
                }

                if ( instanceType.IsGenericType )
                {
                    // Needs an Add method taking the generic arguments, as List<T>.Add does; the
                    // gathered items are then added one by one.
                    var add = instanceType.GetMethod( "Add", collectionArgs );
                    if ( add != null )
                    {
                        if ( instance == null )
                        {
                            // A missing collection is created with its parameterless constructor.
                            instance = Activator.CreateInstance( instanceType );
                        }
                        else
                        {
                            // An existing collection is cleared so loaded items replace, rather
                            // than join, its default contents.
                            var clear = instanceType.GetMethod( "Clear", Type.EmptyTypes );
                            if ( clear != null )
                            {
                                clear.Invoke( instance, null );
                            }
                        }
                        var args = new object[ 1 ];
                        foreach ( var item in collection )
                        {
                            args[ 0 ] = item;
                            try
                            {
                                // A failed Add is logged and the remaining items are still added.
                                add.Invoke( instance, args );
                            }
                            catch ( Exception )
                            {
                                logger.Warn( Resources.Unable_to_add_item_with_value_x, item ?? "<null>" );
                            }
                        }
                    }
                }
            }
        }


        #endregion

        /// <summary>
        /// The property name is the fallback key on both save and load, so renaming a property that
        /// has no explicit Key changes its key and existing encrypted values no longer decrypt.
        /// </summary>
        private static string GetEncryptionKey( MemberDescriptor descriptor )
        {
            return descriptor.Name;
        }
    }
}
