// Stand-in for the host's property loader library, which can't be had here: the plugin contract,
// the context and options that the host hands in, and the helpers, with only the members that the
// plugin, the other stand-ins and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.Utility
{
    /// <summary>
    /// What a plugin assembly exports through MEF: its plugins.
    /// </summary>
    public interface IPropertyLoaderPlugins : IReadOnlyCollection<IPropertyLoaderPlugin>
    {
    }

    /// <summary>
    /// One file format that the host's property loader can import from and export to.
    /// </summary>
    public interface IPropertyLoaderPlugin
    {
        void GetPluginInformation(PropertyLoaderPluginInfo pluginInformation);
        PropertyObject GetPluginSpecificOptions(PropertyLoaderContext propertyLoaderContext);
        string GetPluginSpecificOptionsSummary(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions);
        void DisplayPluginSpecificOptionsHelp(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions);
        void GetOverrideOption(PropertyLoaderContext propertyLoaderContext, OverrideOptions propertyLoaderOverrideOptions);
        void ConfigurePluginSpecificOptions(PropertyLoaderContext propertyLoaderContext, PropertyObject options, SequenceFileLoader sequenceFileLoader);
        void ImportAlias(PropertyLoaderContext propertyLoaderContext, AliasNames aliasNames);
        void ExportAlias(PropertyLoaderContext propertyLoaderContext, AliasNames aliasNames);
        void Import(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ImportOptions importOptions, PropertyObject pluginSpecificOptions, out string importSummary);
        void Export(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExportOptions exportOptions, PropertyObject pluginSpecificOptions, out string exportSummary);
        void ValidateImport(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ImportOptions importOptions, PropertyObject pluginSpecificOptions);
        void GetImportPropertyItems(PropertyLoaderContext propertyLoaderContext, ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups, Options options, PropertyObject pluginSpecificOptions);
        void ViewPropertyLoaderSource(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions);
        string BrowsePropertyLoaderSource(PropertyLoaderContext propertyLoaderContext, string sourceLocation, PropertyObject pluginSpecificOptions);
    }

    /// <summary>
    /// What a plugin tells the host about itself.
    /// </summary>
    public class PropertyLoaderPluginInfo
    {
        public string Id { get; set; }
        public SourceType Type { get; set; }
        public string Description { get; set; }
        public string FormatDescription { get; set; }
        public string Extension { get; set; }
        public string IconName { get; set; }
    }

    public enum SourceType
    {
        SourceType_File
    }

    /// <summary>
    /// Whether a format can carry alias names and groups.
    /// </summary>
    public class OverrideOptions
    {
        public bool SupportsAliases { get; set; }
        public bool SupportsGroups { get; set; }
    }

    public enum Operation
    {
        OPERATION_CONFIGURE,
        OPERATION_IMPORT,
        OPERATION_EXPORT
    }

    /// <summary>
    /// The host's description of one operation, set by the host.
    /// </summary>
    public class PropertyLoaderContext
    {
        public Engine Engine { get; set; }
        public string SourceLocation { get; set; }
        public Operation Operation { get; set; }
        public SequenceContext SequenceContext { get; set; }
        public bool IsUsingTool { get; set; }
    }

    /// <summary>
    /// The host's import options; the plugin only passes them on.
    /// </summary>
    public class ImportOptions
    {
    }

    /// <summary>
    /// The host's export options; the plugin only passes them on.
    /// </summary>
    public class ExportOptions
    {
    }

    /// <summary>
    /// Alias names; the plugin does not take them.
    /// </summary>
    public class AliasNames
    {
    }

    /// <summary>
    /// The host's listing options; the plugin only passes them on.
    /// </summary>
    public class Options
    {
    }

    /// <summary>
    /// What the file-data interpreter needs of the plugin's options.
    /// </summary>
    public class ImportPluginOptions
    {
        public char DecimalPoint { get; set; }
    }

    /// <summary>
    /// What the file-data creator needs of the plugin's options.
    /// </summary>
    public class ExportPluginOptions
    {
        public bool AddSequenceInformation { get; set; }
        public bool AddCategoryInformation { get; set; }
        public bool AddTypeInformation { get; set; }
        public char DecimalPoint { get; set; }
        public FlattenPropertyLoaderFile FlattenPropertyLoaderFile { get; set; }
        public bool UseAliasNameColumn { get; set; }
    }

    public enum FlattenPropertyLoaderFile
    {
        FlattenPropertyLoaderFile_Disable = 0,
        FlattenPropertyLoaderFile_Enable = 1
    }

    public enum PropertyLoaderSource
    {
        Default
    }

    /// <summary>
    /// A fault in a source's contents, with the line it was found on.
    /// </summary>
    public class PropertyLoaderInterpreterException : Exception
    {
        public PropertyLoaderInterpreterException(string message, int lineNo)
            : base(message)
        {
            LineNo = lineNo;
        }

        public int LineNo { get; private set; }
    }

    public static class MiscUtil
    {
        public static bool StringEqualsIgnoreCase(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The messages of the library and the plugin, in plain English, by key.
    /// </summary>
    public static class ErrorStringHelper
    {
        private static readonly Dictionary<string, string> mMessages = new Dictionary<string, string>
        {
            { "EMPTY_FILE_LOCATION", "No file location is given." },
            { "CATAGORY_COL_WITHOUT_ALIAS", "An export needs the category column unless every item has an alias name." },
            { "FILE_PATH_DESCRIPTION", "File: {0}" },
            { "LINE_NO_DESCRIPTION", "Line: {0}" },
            { "ERROR_DESCRIPTION", "Error: {0}" },
            { "FILE_NOT_EXISTS", "The file '{0}' does not exist." },
            { "FILE_PATH_NOT_ESCAPED", " The path holds a tab or a line break: were the backslashes of its expression escaped?" },
            { "INVALID_FILE_EXTENSION", "The file '{0}' does not have the extension '{1}'." },
            { "PATH_NOT_ABSOLUTE", "The path '{0}' is not absolute." },
            { "HEADER_MISSING", "The file has no header row." },
            { "HEADER_COLUMNS_MISSING", "The header row must name the Value column and the Property or Alias column." },
            { "ITEM_NOT_FOUND", "No property item fits this row." },
            { "INVALID_NUMBER", "'{0}' is not a number." },
            { "INVALID_BOOLEAN", "'{0}' is not True or False." }
        };

        /// <summary>
        /// The message of the key with its arguments filled in.
        /// </summary>
        public static string GetErrorDescription(Engine engine, string key, params string[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, mMessages[key], args);
        }
    }

    public static class MiscHelper
    {
        public static void ValidateFileExtension(Engine engine, string path, string extension)
        {
            if (!MiscUtil.StringEqualsIgnoreCase(Path.GetExtension(path), extension))
            {
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(engine, "INVALID_FILE_EXTENSION", path, extension));
            }
        }

        public static void ValidateIfAbsolutePath(Engine engine, string path)
        {
            if (!Path.IsPathFullyQualified(path))
            {
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(engine, "PATH_NOT_ABSOLUTE", path));
            }
        }

        /// <summary>
        /// Copies the file to its path plus ".bak", over an older backup.
        /// </summary>
        public static void BackupFile(string path)
        {
            File.Copy(path, path + ".bak", true);
        }

        /// <summary>
        /// Invariant numbers with the given decimal point, as the files hold them.
        /// </summary>
        internal static NumberFormatInfo GetNumberFormat(char decimalPoint)
        {
            NumberFormatInfo numberFormat = (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone();
            numberFormat.NumberDecimalSeparator = decimalPoint.ToString();
            return numberFormat;
        }
    }

    public static class ExportDataHelper
    {
        /// <summary>
        /// True when the loader has items and every one has an alias name.
        /// </summary>
        public static bool DoesEntireIntermediateStructureHasAliasName(SequenceFileLoader sequenceFileLoader)
        {
            return sequenceFileLoader.Items.Count > 0 && sequenceFileLoader.Items.TrueForAll(item => item.Alias.Length > 0);
        }
    }
}
