/*
 * Reads a CSV property loader file row by row and feeds each parsed row to a
 * PropertyLoaderFileDataInterpreter, which receives either a sequence file loader or a
 * SourceContents. Import is the single entry point: it resolves the path, checks the extension,
 * streams the rows and then runs the end-of-file steps. Any failure other than a missing file
 * becomes an InvalidDataException whose message names the configured path and, when known, the
 * line number. The same class serves plain import, import validation, collecting property items,
 * and re-reading an existing file before export.
 */
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NationalInstruments.TestStand.PropertyLoader.DALDEVO
{
    internal class CSVReader
    {
        private PropertyLoaderContext mPropertyLoaderContext;
        private CSVOptions mPluginOptions;
        private SequenceFileLoader mSequenceFileLoader;
        /// <summary>
        /// Null for import and export; it is set only when collecting import property items.
        /// </summary>
        private SourceContents mSourceContents = null;
        /// <summary>
        /// Handed to the interpreter unchanged; CSVWriter passes true when it re-reads an existing
        /// file before writing it again.
        /// </summary>
        private bool mReadOnlyComments;
        /// <summary>
        /// Line number of the last row handed to the interpreter, bumped once more after the loop;
        /// it is used only to build error messages.
        /// </summary>
        private int mLineNo;

        internal CSVReader(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, SourceContents sourceContents, CSVOptions csvFileFormatOptions, bool readOnlyComments)
        {
            mPropertyLoaderContext = propertyLoaderContext;
            mPluginOptions = csvFileFormatOptions;
            mSequenceFileLoader = sequenceFileLoader;
            mSourceContents = sourceContents;
            mReadOnlyComments = readOnlyComments;
            mLineNo = 0;
        }

        internal void Import()
        {
            try
            {
                ReadFile();
            }
            catch (FileNotFoundException)
            {
                // A missing file passes through unchanged, so callers see the
                // FileNotFoundException message built in ReadFile.
                throw;
            }
            catch (PropertyLoaderInterpreterException ex)
            {
                // Interpreter errors carry their own line number, which is used as is. A value of
                // zero or less drops the line text but still leaves an empty line in the message.
                string errorMessageFilePath = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "FILE_PATH_DESCRIPTION", mPluginOptions.Path);
                string errorMessageLineNo = ex.LineNo <= 0 ? String.Empty : ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "LINE_NO_DESCRIPTION", Convert.ToString(ex.LineNo, CultureInfo.CurrentCulture));
                string errorMessageException = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "ERROR_DESCRIPTION", ex.Message);
                string fullErrorMessage = errorMessageFilePath + Environment.NewLine + errorMessageLineNo + Environment.NewLine + errorMessageException;
                throw new InvalidDataException(fullErrorMessage);
            }
            catch (Exception ex)
            {
                string errorMessageFilePath = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "FILE_PATH_DESCRIPTION", mPluginOptions.Path);
                // When exception is thrown we always move to next line in current code. Hence, reducing one from mLineNo to get the exact 
                // line number when exception was thrown.
                string errorMessageLineNo = mLineNo <= 0 ? String.Empty : ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "LINE_NO_DESCRIPTION", Convert.ToString(mLineNo - 1, CultureInfo.CurrentCulture));
                string errorMessageException = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "ERROR_DESCRIPTION", ex.Message);
                string fullErrorMessage = errorMessageFilePath + Environment.NewLine + errorMessageLineNo + Environment.NewLine + errorMessageException;
                throw new InvalidDataException(fullErrorMessage);
            }
        }

        private void ReadFile()
        {
            // If the given path does not exist, check if it can be found in search directories
            string fileLocation = mPluginOptions.Path;

            // A path is first tried as given. If that fails, the engine searches its search
            // directories relative to the current sequence file, never prompting and never adding
            // a directory to the search list.
            if (!File.Exists(fileLocation))
            {
                // Search in the search directories.
                string tempPath = "";
                bool exists = false;
                exists = mPropertyLoaderContext.Engine.FindFile(mPluginOptions.Path, out tempPath, out exists, FindFilePromptOptions.FindFile_PromptNever,
                    FindFileSearchListOptions.FindFile_AddDirToSrchList_No, false, mPropertyLoaderContext.SequenceContext.SequenceFile);
                if (exists)
                {
                    fileLocation = tempPath;
                }
            }

            if (!File.Exists(fileLocation))
            {
                // The error quotes the path as configured, not a resolved location.
                string fileNotFoundMsgText = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "FILE_NOT_EXISTS", mPluginOptions.Path);
                if (!(mPropertyLoaderContext.IsUsingTool))
                {
                    // When the call does not come from the tool and the path holds a tab or
                    // newline, the FILE_PATH_NOT_ESCAPED description is appended.
                    if (mPluginOptions.Path.Contains("\t") || mPluginOptions.Path.Contains("\n"))
                    {
                        fileNotFoundMsgText = fileNotFoundMsgText + ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "FILE_PATH_NOT_ESCAPED");
                    }
                }
                throw new FileNotFoundException(fileNotFoundMsgText);
            }

            // The extension is checked on the resolved location, only after the file is known to
            // exist.
            MiscHelper.ValidateFileExtension(mPropertyLoaderContext.Engine, fileLocation, CSVPluginConstants.FileExtension);

            using (DelimitedFileReader reader = new DelimitedFileReader(mPropertyLoaderContext.Engine, fileLocation))
            {
                // A comma separates fields and a double quote escapes them, the same settings
                // CSVWriter uses when it writes.
                reader.Delimiter = ',';
                reader.EscapeChar = '"';

                PropertyLoaderFileDataInterpreter propertyLoaderFileDataInterpreter = new PropertyLoaderFileDataInterpreter(mPropertyLoaderContext, mSequenceFileLoader,
                                                                                                                            mSourceContents, mPluginOptions.GetImportPluginOptions(), mReadOnlyComments, true, true, PropertyLoaderSource.Default);

                IList<string> fileData;
                while ((fileData = reader.ReadLine()) != null)
                {
                    // Recorded before interpreting, so a failure inside InterpretLine is reported
                    // against this row.
                    mLineNo = reader.LineNo;
                    propertyLoaderFileDataInterpreter.InterpretLine(fileData, mLineNo);
                }

                // Moves past the last row so that errors raised by the three end-of-file calls,
                // once the catch subtracts one, point at the last line read.
                mLineNo++;
                // These calls run only after every row has been consumed, in this order: end of
                // source, end-of-file validation, then any comments left after the final entry.
                propertyLoaderFileDataInterpreter.ProcessEndOfSource();
                propertyLoaderFileDataInterpreter.ValidateEndOfFile();
                propertyLoaderFileDataInterpreter.HandleUnprocessedCommentsAtEndOfFile();
            }
        }
    }
}
