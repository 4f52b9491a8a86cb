// Stand-in for the host's API, which can't be had here: the property objects, the engine and the
// sequence file (read from a small JSON form), with only the members that the plugin, the other
// stand-ins and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace NationalInstruments.TestStand.Interop.API
{
    /// <summary>
    /// A named property: a container of ordered sub-properties, or a leaf holding a Number, a
    /// String or a Boolean. Lookups are dotted; the empty lookup is the object itself.
    /// </summary>
    public class PropertyObject
    {
        private List<PropertyObject> mSubProperties = new List<PropertyObject>();
        private object mValue;

        private PropertyObject(string name)
        {
            Name = name;
            Type = PropertyValueTypes.PropValType_Container;
        }

        public string Name { get; private set; }

        public PropertyValueTypes Type { get; private set; }

        /// <summary>
        /// Reads a JSON file: objects become containers, numbers, strings and booleans leaves.
        /// </summary>
        internal static PropertyObject Load(string path)
        {
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                return FromJson("", document.RootElement);
            }
        }

        public bool Exists(string lookup, PropertyOptions options)
        {
            return Find(lookup) != null;
        }

        /// <summary>
        /// The property at the lookup; throws when there is none.
        /// </summary>
        public PropertyObject GetPropertyObject(string lookup, PropertyOptions options)
        {
            PropertyObject property = Find(lookup);
            if (property == null)
            {
                throw new ArgumentException("Unknown property '" + lookup + "'.", "lookup");
            }

            return property;
        }

        public string GetValString(string lookup, PropertyOptions options)
        {
            return (string)GetPropertyObject(lookup, options).mValue;
        }

        public double GetValNumber(string lookup, PropertyOptions options)
        {
            return (double)GetPropertyObject(lookup, options).mValue;
        }

        public void SetValString(string lookup, PropertyOptions options, string value)
        {
            GetPropertyObject(lookup, options).SetValue(PropertyValueTypes.PropValType_String, value);
        }

        public void SetValNumber(string lookup, PropertyOptions options, double value)
        {
            GetPropertyObject(lookup, options).SetValue(PropertyValueTypes.PropValType_Number, value);
        }

        public void SetValBoolean(string lookup, PropertyOptions options, bool value)
        {
            GetPropertyObject(lookup, options).SetValue(PropertyValueTypes.PropValType_Boolean, value);
        }

        /// <summary>
        /// Each leaf below this object with its dotted lookup, in order.
        /// </summary>
        public IEnumerable<KeyValuePair<string, PropertyObject>> GetLeaves()
        {
            foreach (PropertyObject subProperty in mSubProperties)
            {
                if (subProperty.Type != PropertyValueTypes.PropValType_Container)
                {
                    yield return new KeyValuePair<string, PropertyObject>(subProperty.Name, subProperty);
                    continue;
                }

                foreach (KeyValuePair<string, PropertyObject> leaf in subProperty.GetLeaves())
                {
                    yield return new KeyValuePair<string, PropertyObject>(subProperty.Name + "." + leaf.Key, leaf.Value);
                }
            }
        }

        /// <summary>
        /// The leaf's value as invariant text; a Boolean gives True or False.
        /// </summary>
        public override string ToString()
        {
            return Convert.ToString(mValue, CultureInfo.InvariantCulture);
        }

        private static PropertyObject FromJson(string name, JsonElement element)
        {
            PropertyObject property = new PropertyObject(name);
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty subProperty in element.EnumerateObject())
                {
                    property.mSubProperties.Add(FromJson(subProperty.Name, subProperty.Value));
                }
            }
            else if (element.ValueKind == JsonValueKind.Number)
            {
                property.SetValue(PropertyValueTypes.PropValType_Number, element.GetDouble());
            }
            else if (element.ValueKind == JsonValueKind.String)
            {
                property.SetValue(PropertyValueTypes.PropValType_String, element.GetString());
            }
            else
            {
                // Throws for the JSON kinds that have no property type, such as arrays.
                property.SetValue(PropertyValueTypes.PropValType_Boolean, element.GetBoolean());
            }

            return property;
        }

        private void SetValue(PropertyValueTypes type, object value)
        {
            Type = type;
            mValue = value;
        }

        private PropertyObject Find(string lookup)
        {
            PropertyObject property = this;
            foreach (string name in lookup.Length == 0 ? new string[0] : lookup.Split('.'))
            {
                property = property == null ? null : property.mSubProperties.Find(subProperty => subProperty.Name == name);
            }

            return property;
        }
    }

    /// <summary>
    /// The host's engine: makes instances of the named types in a types file, and answers the
    /// station's decimal point and file searches.
    /// </summary>
    public class Engine
    {
        private string mTypesPath;

        /// <summary>
        /// typesPath names the JSON file that holds the named types, one object each.
        /// </summary>
        public Engine(string typesPath)
        {
            mTypesPath = typesPath;
            StationDecimalPoint = ".";
            SearchDirectories = new List<string>();
        }

        /// <summary>
        /// The decimal point of the station options; "." unless the host sets another.
        /// </summary>
        public string StationDecimalPoint { get; set; }

        /// <summary>
        /// Folders searched after the sequence file's own.
        /// </summary>
        public List<string> SearchDirectories { get; private set; }

        /// <summary>
        /// A fresh instance of the named type; an unknown name throws.
        /// </summary>
        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options)
        {
            return PropertyObject.Load(mTypesPath).GetPropertyObject(typeName, PropertyOptions.PropOption_NoOptions);
        }

        public string GetLocalizedDecimalPoint(DecimalPointLocalizationOptions options)
        {
            return StationDecimalPoint;
        }

        /// <summary>
        /// Finds a relative path in the sequence file's folder, then in the search directories;
        /// never prompts, so the user never cancels.
        /// </summary>
        public bool FindFile(string fileToFind, out string absolutePath, out bool userCancelled, FindFilePromptOptions promptOption,
            FindFileSearchListOptions searchListOption, bool isCommandLine, SequenceFile currentSequenceFile)
        {
            List<string> directories = new List<string>(SearchDirectories);
            if (currentSequenceFile != null)
            {
                directories.Insert(0, Path.GetDirectoryName(currentSequenceFile.Path));
            }

            userCancelled = false;
            absolutePath = directories.ConvertAll(directory => Path.Combine(directory, fileToFind)).Find(File.Exists);
            return absolutePath != null;
        }
    }

    /// <summary>
    /// The running sequence's context.
    /// </summary>
    public class SequenceContext
    {
        public SequenceContext(SequenceFile sequenceFile)
        {
            SequenceFile = sequenceFile;
        }

        public SequenceFile SequenceFile { get; private set; }
    }

    /// <summary>
    /// A sequence file in its JSON form: top-level objects are file-level categories, each object
    /// under "Sequences" a sequence of categories, and "Aliases" names items.
    /// </summary>
    public class SequenceFile
    {
        public SequenceFile(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            Data = PropertyObject.Load(Path);
        }

        public string Path { get; private set; }

        /// <summary>
        /// The whole file as one container.
        /// </summary>
        public PropertyObject Data { get; private set; }
    }

    public enum PropertyOptions
    {
        PropOption_NoOptions = 0
    }

    public enum PropertyValueTypes
    {
        PropValType_Number,
        PropValType_String,
        PropValType_Boolean,
        PropValType_Container,
        PropValType_NamedType
    }

    public enum DecimalPointLocalizationOptions
    {
        DecimalPoint_UseStationOption
    }

    public enum FindFilePromptOptions
    {
        FindFile_PromptNever
    }

    public enum FindFileSearchListOptions
    {
        FindFile_AddDirToSrchList_No
    }
}
