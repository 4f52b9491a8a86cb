/*
 * Export runs in a fixed order: path checks, then, for an existing file, a backup and a
 * read-only-comments pass through CSVReader, then row generation by PropertyLoaderFileDataCreator.
 * Last comes a full rewrite using the same comma and quote settings the reader uses.
 */
using System.Collections.Generic;
using System.IO;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.DALDEVO
{
    /// <summary>
    /// Saves sequence property values to a CSV file, keeping the comments that an existing file
    /// already holds.
    /// </summary>
    class CSVWriter
    {
        private PropertyLoaderContext mPropertyLoaderContext;
        private CSVOptions mPluginOptions;
        private SequenceFileLoader mSequenceFileLoader;

        internal CSVWriter(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, CSVOptions csvFileFormatOptions)
        {
            mPropertyLoaderContext = propertyLoaderContext;
            mPluginOptions = csvFileFormatOptions;
            mSequenceFileLoader = sequenceFileLoader;
        }

        internal void Export()
        {
            MiscHelper.ValidateFileExtension(mPropertyLoaderContext.Engine, mPluginOptions.Path, CSVPluginConstants.FileExtension);
            // Both checks run before anything on disk is read or changed.
            MiscHelper.ValidateIfAbsolutePath(mPropertyLoaderContext.Engine, mPluginOptions.Path);

            if (File.Exists(mPluginOptions.Path))
            {
                // This changes the shared options object; because the flag starts as true, the
                // branch below runs exactly when the file exists.
                mPluginOptions.OverwriteExistingFile = false;
            }

            if (mPluginOptions.OverwriteExistingFile == false)
            {
                // The backup is taken before the re-read, so the old content is copied even if
                // reading it then throws.
                MiscHelper.BackupFile(mPluginOptions.Path);

                CSVReader reader = new CSVReader(mPropertyLoaderContext, mSequenceFileLoader, null, mPluginOptions, true);
                reader.Import();
            }

            PropertyLoaderFileDataCreator dataCreator = new PropertyLoaderFileDataCreator(mPropertyLoaderContext, mSequenceFileLoader, mPluginOptions.GetExportPluginOptions());
            LinkedList<List<CellData>> dataToInsert = dataCreator.GetDataToInsertInFile();

            string directoryPath = Path.GetDirectoryName(mPluginOptions.Path);
            // CreateDirectory does nothing when the folder already exists and creates any missing
            // parent folders otherwise.
            Directory.CreateDirectory(directoryPath);

            DelimitedFileWriter writer = new DelimitedFileWriter(mPluginOptions.Path, false);
            writer.Delimiter = ',';
            writer.EscapeChar = '"';
            writer.WriteLines(dataToInsert);
        }
    }
}
