/*
 * Exposes the CSV file format to the TestStand property loader through MEF:
 * NIPropertyLoaderPlugins is exported as IPropertyLoaderPlugins and holds one
 * CSVPropertyLoaderPlugin. That plugin describes itself, creates the named option type for each
 * operation, and routes Import, ValidateImport and GetImportPropertyItems to CSVReader and Export
 * to CSVWriter. Each routed call checks its arguments and then builds a CSVOptions before any file
 * is opened, so a settings error surfaces first. The summaries returned by Import and Export are
 * always empty strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.DALDEVO
{
    /// <summary>
    /// This class provides the TestStand Property Loader Plugins.
    /// </summary>
    [Export(typeof(IPropertyLoaderPlugins))]
    public class NIPropertyLoaderPlugins : IPropertyLoaderPlugins
    {
        /// <summary>List of IPropertyLoaderPlugin instances.</summary>
        private List<IPropertyLoaderPlugin> mPropertyLoaderPlugins = new List<IPropertyLoaderPlugin>();

        /// <summary>
        /// Constructor
        /// </summary>
        public NIPropertyLoaderPlugins()
        {
            // The list is filled only here, and Count and both enumerators read it, so the
            // collection always holds exactly this one plugin.
            mPropertyLoaderPlugins.Add(new CSVPropertyLoaderPlugin());
        }

        #region IReadOnlyCollection Members

        /// <summary>
        /// Gets the number of elements in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                return mPropertyLoaderPlugins.Count;
            }
        }
        #endregion IReadOnlyCollection Members

        #region IEnumerator Members

        /// <summary>
        /// Gets the enumerator object for the collection.
        /// </summary>
        /// <returns>
        /// An enumerator object that can enumerate instances of IPropertyLoaderPlugin.
        /// </returns>
        public IEnumerator<IPropertyLoaderPlugin> GetEnumerator()
        {
            return mPropertyLoaderPlugins.GetEnumerator();
        }
        #endregion IEnumerator Members

        #region IEnumerable Members

        /// <summary>
        /// Gets the enumerator object for the collection.
        /// </summary>
        /// <returns>
        /// An enumerator object that can enumerate instances of IPropertyLoaderPlugin.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator returns the same list enumerator as the generic one.
            return mPropertyLoaderPlugins.GetEnumerator();
        }
        #endregion IEnumerable Members
    }

    /// <summary>
    /// Holds no state; each call builds its own CSVOptions and reader or writer, so nothing carries
    /// over between operations.
    /// </summary>
    internal class CSVPropertyLoaderPlugin : IPropertyLoaderPlugin
    {
        public CSVPropertyLoaderPlugin()
        {
        }

        public void GetPluginInformation(PropertyLoaderPluginInfo pluginInformation)
        {
            if (pluginInformation == null)
            {
                throw new ArgumentNullException("pluginInformation");
            }

            // Fixed identifier for this plugin. Extension is given without the leading dot, unlike
            // CSVPluginConstants.FileExtension, which the reader and writer use for validation.
            pluginInformation.Id = "41DC9DED-3DD3-4F46-89E2-BA08B660973B";
            pluginInformation.Type = SourceType.SourceType_File;
            pluginInformation.Description = "NI CSV File Format";
            pluginInformation.FormatDescription = "NI Comma Delimited Text (*.csv)";
            pluginInformation.Extension = "csv";
            pluginInformation.IconName = "ni_file.ico";
        }

        public PropertyObject GetPluginSpecificOptions(PropertyLoaderContext propertyLoaderContext)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }

            PropertyObject options = null;

            // Configure and import share the import options type and export gets the export type.
            // Any other operation returns null.
            if (propertyLoaderContext.Operation == Operation.OPERATION_CONFIGURE ||
                propertyLoaderContext.Operation == Operation.OPERATION_IMPORT)
            {
                options = propertyLoaderContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType, false, "DALDEVOFileImportOptions", 0);
            }
            else if (propertyLoaderContext.Operation == Operation.OPERATION_EXPORT)
            {
                options = propertyLoaderContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType, false, "DALDEVOFileExportOptions", 0);
            }

            return options;
        }

        public string GetPluginSpecificOptionsSummary(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions)
        {
            throw new NotImplementedException();
        }

        public void DisplayPluginSpecificOptionsHelp(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions)
        {
            throw new NotImplementedException();
        }

        public void GetOverrideOption(PropertyLoaderContext propertyLoaderContext, OverrideOptions propertyLoaderOverrideOptions)
        {
            if (propertyLoaderOverrideOptions == null)
            {
                throw new ArgumentNullException("propertyLoaderOverrideOptions");
            }

            // Declares that this format handles alias names and groups.
            propertyLoaderOverrideOptions.SupportsAliases = true;
            propertyLoaderOverrideOptions.SupportsGroups = true;
        }

        public void ConfigurePluginSpecificOptions(PropertyLoaderContext propertyLoaderContext, PropertyObject options, SequenceFileLoader sequenceFileLoader)
        {
            throw new NotImplementedException();
        }

        public void ImportAlias(PropertyLoaderContext propertyLoaderContext, AliasNames aliasNames)
        {
            throw new NotImplementedException();
        }

        public void ExportAlias(PropertyLoaderContext propertyLoaderContext, AliasNames aliasNames)
        {
            throw new NotImplementedException();
        }

        public void Import(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ImportOptions importOptions, PropertyObject pluginSpecificOptions, out string importSummary)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }

            if (sequenceFileLoader == null)
            {
                throw new ArgumentNullException("sequenceFileLoader");
            }

            if (importOptions == null)
            {
                throw new ArgumentNullException("importOptions");
            }

            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // Passing the loader lets CSVOptions detect alias names. Construction throws on an
            // empty path before the reader is created.
            CSVOptions csvFileFormatOptions = new CSVOptions(propertyLoaderContext, pluginSpecificOptions, sequenceFileLoader);
            CSVReader reader = new CSVReader(propertyLoaderContext, sequenceFileLoader, null, csvFileFormatOptions, false);
            reader.Import();

            // Assigned only after the read succeeds; when Import throws, the caller gets no
            // summary.
            importSummary = "";
        }

        public void Export(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExportOptions exportOptions, PropertyObject pluginSpecificOptions, out string exportSummary)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }

            if (sequenceFileLoader == null)
            {
                throw new ArgumentNullException("sequenceFileLoader");
            }

            if (exportOptions == null)
            {
                throw new ArgumentNullException("exportOptions");
            }

            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // For export, CSVOptions also throws when there is neither a category column nor alias
            // names for the whole structure.
            CSVOptions csvFileFormatOptions = new CSVOptions(propertyLoaderContext, pluginSpecificOptions, sequenceFileLoader);
            CSVWriter writer = new CSVWriter(propertyLoaderContext, sequenceFileLoader, csvFileFormatOptions);
            // CSVWriter may first back up and re-read an existing file at the target path before
            // writing.
            writer.Export();

            exportSummary = "";
        }

        public void ValidateImport(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ImportOptions importOptions, PropertyObject pluginSpecificOptions)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }

            if (sequenceFileLoader == null)
            {
                throw new ArgumentNullException("sequenceFileLoader");
            }

            if (importOptions == null)
            {
                throw new ArgumentNullException("importOptions");
            }

            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // Uses the same options and reader setup as Import, so validation raises the same
            // errors a real import would.
            CSVOptions csvFileFormatOptions = new CSVOptions(propertyLoaderContext, pluginSpecificOptions, sequenceFileLoader);
            CSVReader reader = new CSVReader(propertyLoaderContext, sequenceFileLoader, null, csvFileFormatOptions, false);

            reader.Import();
        }

        public void GetImportPropertyItems(PropertyLoaderContext propertyLoaderContext, ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups, Options options, PropertyObject pluginSpecificOptions)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }

            if (importPropertyItems == null)
            {
                throw new ArgumentNullException("importPropertyItems");
            }

            if (propertySourceGroups == null)
            {
                throw new ArgumentNullException("propertySourceGroups");
            }

            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // No loader is passed, so alias detection is skipped and UseAliasNameColumn stays
            // false. The import options built from CSVOptions ignore that flag anyway.
            CSVOptions csvFileFormatOptions = new CSVOptions(propertyLoaderContext, pluginSpecificOptions, null);
            SourceContents sourceContents = new SourceContents(importPropertyItems, propertySourceGroups);

            // The reader gets a SourceContents built from the two collections instead of a loader,
            // and it is handed to the interpreter in place of a sequence file.
            CSVReader csvReader = new CSVReader(propertyLoaderContext, null, sourceContents, csvFileFormatOptions, false);

            csvReader.Import();
        }

        public void ViewPropertyLoaderSource(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions)
        {
            throw new NotImplementedException();
        }

        public string BrowsePropertyLoaderSource(PropertyLoaderContext propertyLoaderContext, string sourceLocation, PropertyObject pluginSpecificOptions)
        {
            throw new NotImplementedException();
        }
    }
}
