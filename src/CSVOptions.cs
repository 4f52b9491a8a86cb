/*
 * Gathers the settings for one CSV import or export into a single object. The constructor resets
 * defaults, takes the source path and alias detection from the loader context, overlays the
 * decimal point, optional column flags and file format type from the plugin-specific property
 * object, and then validates. CSVReader and CSVWriter read Path directly. They pass the rest on as
 * the ImportPluginOptions or ExportPluginOptions built by the two Get methods. CSVPluginConstants
 * holds the lookup names used against the plugin-specific options and the file extension expected
 * on disk.
 */
using System;
using System.Globalization;
using System.IO;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.DALDEVO
{
    internal class CSVOptions
    {
        private PropertyLoaderContext mPropertyLoaderContext;
        private SequenceFileLoader mSequenceFileLoader;
        /// <summary>
        /// Bit set of optional export columns, tested by the three Add...Information properties. It
        /// stays zero, meaning no extra columns, unless the plugin-specific options contain the
        /// OptionalColumnsToExport entry.
        /// </summary>
        private long mOptionalInformations;

        /// <summary>
        /// Bit values for mOptionalInformations; for example, a stored value of 3 sets Sequence and
        /// Category and leaves Type clear, while 5 sets Sequence and Type.
        /// </summary>
        private abstract class CSVOptionalInformations
        {
            internal const int None = 0;
            internal const int Sequence = 1 << 0;
            internal const int Category = 1 << 1;
            internal const int Type = 1 << 2;
        }

        /// <summary>
        /// Order matters: defaults come first so the later reads override them, context data comes
        /// before plugin options, and validation runs last so it sees the final Path and flags.
        /// Throws InvalidDataException when validation fails.
        /// </summary>
        internal CSVOptions(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions, SequenceFileLoader sequenceFileLoader)
        {
            SetDefaultValues();

            mPropertyLoaderContext = propertyLoaderContext;
            mSequenceFileLoader = sequenceFileLoader;

            ReadPropertyLoaderContextData();

            if (pluginSpecificOptions != null)
            {
                ReadPluginSpecificOption(pluginSpecificOptions);
            }

            ValidateOptions();
        }

        internal string Path
        {
            get;
            private set;
        }

        /// <summary>
        /// Only ReadPluginSpecificOption assigns this, so it keeps the char default when no
        /// plugin-specific options are given.
        /// </summary>
        internal char DecimalPoint
        {
            get;
            private set;
        }

        internal bool AddSequenceInformation
        {
            get
            {
                return (mOptionalInformations & CSVOptionalInformations.Sequence) != 0;
            }
        }

        internal bool AddCategoryInformation
        {
            get
            {
                return (mOptionalInformations & CSVOptionalInformations.Category) != 0;
            }
        }

        internal bool AddTypeInformation
        {
            get
            {
                return (mOptionalInformations & CSVOptionalInformations.Type) != 0;
            }
        }

        /// <summary>
        /// Starts as true. CSVWriter clears it when the target file already exists, and that makes
        /// the writer read the old file before writing.
        /// </summary>
        internal bool OverwriteExistingFile
        {
            get;
            set;
        }

        internal FlattenPropertyLoaderFile FlattenPropertyLoaderFile
        {
            get;
            set;
        }

        /// <summary>
        /// Comes from the sequence file loader in ReadPropertyLoaderContextData; when no loader is
        /// given it stays false.
        /// </summary>
        internal bool UseAliasNameColumn
        {
            get;
            set;
        }

        internal ExportPluginOptions GetExportPluginOptions()
        {
            ExportPluginOptions pluginOptions = new ExportPluginOptions();
            pluginOptions.AddCategoryInformation = AddCategoryInformation;
            pluginOptions.AddSequenceInformation = AddSequenceInformation;
            pluginOptions.AddTypeInformation = AddTypeInformation;
            pluginOptions.DecimalPoint = DecimalPoint;
            pluginOptions.FlattenPropertyLoaderFile = FlattenPropertyLoaderFile;
            pluginOptions.UseAliasNameColumn = UseAliasNameColumn;

            return pluginOptions;
        }

        /// <summary>
        /// Import needs only the decimal point, because the column and format settings are used for
        /// export alone.
        /// </summary>
        internal ImportPluginOptions GetImportPluginOptions()
        {
            ImportPluginOptions pluginOptions = new ImportPluginOptions();
            pluginOptions.DecimalPoint = DecimalPoint;

            return pluginOptions;
        }

        private void SetDefaultValues()
        {
            Path = "";
            OverwriteExistingFile = true;
            FlattenPropertyLoaderFile = FlattenPropertyLoaderFile.FlattenPropertyLoaderFile_Disable;
            UseAliasNameColumn = false;
        }

        private void ReadPropertyLoaderContextData()
        {
            // Replaces the empty default, so a null or empty source location leaves Path empty and
            // ValidateOptions rejects it.
            Path = mPropertyLoaderContext.SourceLocation;

            if (mSequenceFileLoader != null)
            {
                UseAliasNameColumn = ExportDataHelper.DoesEntireIntermediateStructureHasAliasName(mSequenceFileLoader);
            }
        }

        private void ReadPluginSpecificOption(PropertyObject options)
        {
            // A missing or empty value falls back to the current culture's separator.
            // Convert.ToChar throws a FormatException if that separator is not exactly one
            // character.
            String decimalPoint = options.GetValString(CSVPluginConstants.DecimalPointLookup, PropertyOptions.PropOption_NoOptions);
            if (string.IsNullOrEmpty(decimalPoint))
            {
                DecimalPoint = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, CultureInfo.CurrentCulture);
            }
            else if (MiscUtil.StringEqualsIgnoreCase("<StationOptionsDecimalPoint>", decimalPoint))
            {
                // The case-insensitive placeholder <StationOptionsDecimalPoint> defers to the
                // engine's localized decimal point under the station option, and only its first
                // character is used.
                DecimalPoint = mPropertyLoaderContext.Engine.GetLocalizedDecimalPoint(DecimalPointLocalizationOptions.DecimalPoint_UseStationOption)[0];
            }
            else
            {
                // Any other value contributes only its first character, so ".x" yields '.'.
                DecimalPoint = decimalPoint[0];
            }

            if (options.Exists(CSVPluginConstants.OptionalInformationsToExportLookup, PropertyOptions.PropOption_NoOptions))
            {
                // The stored number is cast to long, which drops any fraction, and is then read as
                // the bit set described by CSVOptionalInformations.
                mOptionalInformations = (long)options.GetValNumber(CSVPluginConstants.OptionalInformationsToExportLookup, PropertyOptions.PropOption_NoOptions);
            }

            if (options.Exists(CSVPluginConstants.FileFormatTypeLookup, PropertyOptions.PropOption_NoOptions))
            {
                // The number is cast to the FlattenPropertyLoaderFile enum; when the entry is
                // absent, the Disable default from SetDefaultValues remains.
                FlattenPropertyLoaderFile = (FlattenPropertyLoaderFile)options.GetValNumber(CSVPluginConstants.FileFormatTypeLookup, PropertyOptions.PropOption_NoOptions);
            }
        }

        private void ValidateOptions()
        {
            if (string.IsNullOrEmpty(Path))
            {
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "EMPTY_FILE_LOCATION"));
            }

            // An export needs either a category column or an alias name column. For example, flags
            // of 1 (sequence only) with no alias names throw, while flags of 2 or a structure
            // fully covered by alias names pass. Import is not checked here.
            if ((mPropertyLoaderContext.Operation == Operation.OPERATION_EXPORT) &&
                (!AddCategoryInformation && !UseAliasNameColumn))
            {
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "CATAGORY_COL_WITHOUT_ALIAS"));
            }
        }
    }

    /// <summary>
    /// These names serve both as lookups in the plugin-specific PropertyObject and as the extension
    /// that CSVReader and CSVWriter check.
    /// </summary>
    public static class CSVPluginConstants
    {
        /// <summary>
        /// String used as lookup in plugin specific options for Decimal Point.
        /// </summary>
        internal const String DecimalPointLookup = "DecimalPoint";

        /// <summary>
        /// String used as lookup in plugin specific options for add optional information.
        /// </summary>
        internal const String OptionalInformationsToExportLookup = "OptionalColumnsToExport";

        /// <summary>
        /// String used as lookup in plugin specific options for File Format Type.
        /// </summary>
        internal const String FileFormatTypeLookup = "FileFormatType";

        /// <summary>
        /// String used for file extension validation.
        /// </summary>
        internal const String FileExtension = ".csv";
    }
}
