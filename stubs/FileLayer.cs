// Stand-in for the file layer of the host's property loader library, which can't be had here. The
// rows: the first that is not a comment is the header naming the columns (Sequence, Category,
// Property or Alias, Value, Type); each further row is an item; a comment's first cell starts with '#'.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.Utility
{
    /// <summary>
    /// Reads the rows of a delimited file; a cell enclosed in the escape char may hold the
    /// delimiter, line breaks and doubled escape chars.
    /// </summary>
    public class DelimitedFileReader : IDisposable
    {
        private TextFieldParser mParser;

        public DelimitedFileReader(Engine engine, string path)
        {
            mParser = new TextFieldParser(path);
            mParser.TrimWhiteSpace = false;
        }

        public char Delimiter { get; set; }

        public char EscapeChar { get; set; }

        /// <summary>
        /// The line where the row just returned starts, counted from 1; where blank lines come
        /// before it, the first of them.
        /// </summary>
        public int LineNo { get; private set; }

        /// <summary>
        /// The next row's cells, or null at the end.
        /// </summary>
        public IList<string> ReadLine()
        {
            mParser.SetDelimiters(Delimiter.ToString());
            mParser.HasFieldsEnclosedInQuotes = EscapeChar == '"';
            LineNo = (int)mParser.LineNumber;
            return mParser.ReadFields();
        }

        public void Dispose()
        {
            mParser.Dispose();
        }
    }

    /// <summary>
    /// Writes rows to a delimited file, enclosing in the escape char each cell that holds the
    /// delimiter, the escape char or a line break.
    /// </summary>
    public class DelimitedFileWriter
    {
        private string mPath;
        private bool mAppend;

        public DelimitedFileWriter(string path, bool append)
        {
            mPath = path;
            mAppend = append;
        }

        public char Delimiter { get; set; }

        public char EscapeChar { get; set; }

        /// <summary>
        /// Writes every row and closes the file.
        /// </summary>
        public void WriteLines(IEnumerable<List<CellData>> rows)
        {
            using (StreamWriter writer = new StreamWriter(mPath, mAppend))
            {
                foreach (List<CellData> row in rows)
                {
                    writer.WriteLine(string.Join(Delimiter.ToString(), row.Select(cell => Escape(cell.Text))));
                }
            }
        }

        private string Escape(string text)
        {
            string escape = EscapeChar.ToString();
            if (text.IndexOfAny(new char[] { Delimiter, EscapeChar, '\r', '\n' }) < 0)
            {
                return text;
            }

            return escape + text.Replace(escape, escape + escape) + escape;
        }
    }

    /// <summary>
    /// One cell of a row to write.
    /// </summary>
    public class CellData
    {
        public CellData(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    /// <summary>
    /// The columns that name one property item.
    /// </summary>
    public class PropertyItem
    {
        internal static readonly string[] KeyColumns = { "Sequence", "Category", "Property", "Alias" };

        public string Sequence { get; set; }
        public string Category { get; set; }
        public string Property { get; set; }
        public string Alias { get; set; }

        /// <summary>
        /// The value of one of the key columns.
        /// </summary>
        internal string GetKey(string column)
        {
            return new string[] { Sequence, Category, Property, Alias }[Array.IndexOf(KeyColumns, column)];
        }
    }

    /// <summary>
    /// An item of a sequence file: its variable and the comment rows kept before it.
    /// </summary>
    public class SequenceFileItem : PropertyItem
    {
        public PropertyObject Variable { get; set; }
        public List<IList<string>> Comments { get; set; }
    }

    /// <summary>
    /// The items of a sequence file, as the host builds them, and the comments taken up from an
    /// existing file.
    /// </summary>
    public class SequenceFileLoader
    {
        public SequenceFileLoader(SequenceFile sequenceFile)
        {
            Items = new List<SequenceFileItem>();
            HeaderComments = new List<IList<string>>();
            TrailingComments = new List<IList<string>>();

            // An alias's name holds dots, so each is one leaf right under Aliases.
            List<KeyValuePair<string, PropertyObject>> leaves = sequenceFile.Data.GetLeaves().ToList();
            Dictionary<string, string> aliases = leaves.Where(leaf => leaf.Key.StartsWith("Aliases.")).ToDictionary(leaf => leaf.Key.Substring(8), leaf => leaf.Value.ToString());
            foreach (KeyValuePair<string, PropertyObject> leaf in leaves.Where(leaf => !leaf.Key.StartsWith("Aliases.")))
            {
                // A file-level item has an empty sequence name.
                string path = leaf.Key.StartsWith("Sequences.") ? leaf.Key.Substring(10) : "." + leaf.Key;
                string[] names = path.Split(new char[] { '.' }, 3);
                string alias;
                SequenceFileItem item = new SequenceFileItem();
                item.Sequence = names[0];
                item.Category = names[1];
                item.Property = names.ElementAtOrDefault(2) ?? "";
                item.Alias = aliases.TryGetValue(path.TrimStart('.'), out alias) ? alias : "";
                item.Variable = leaf.Value;
                item.Comments = new List<IList<string>>();
                Items.Add(item);
            }
        }

        public List<SequenceFileItem> Items { get; private set; }

        /// <summary>
        /// The comment rows before the header.
        /// </summary>
        public List<IList<string>> HeaderComments { get; set; }

        /// <summary>
        /// The comment rows after the last item.
        /// </summary>
        public List<IList<string>> TrailingComments { get; set; }
    }

    /// <summary>
    /// An item row of a listed file, with its value as text.
    /// </summary>
    public class ImportPropertyItem : PropertyItem
    {
        public string Value { get; set; }
    }

    public class ImportPropertyItems : List<ImportPropertyItem>
    {
    }

    /// <summary>
    /// The distinct categories of a listed file, in order of first use.
    /// </summary>
    public class PropertySourceGroups : List<string>
    {
    }

    /// <summary>
    /// What a listing collects of a file, without loading it into a sequence file.
    /// </summary>
    public class SourceContents
    {
        public SourceContents(ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups)
        {
            ImportPropertyItems = importPropertyItems;
            PropertySourceGroups = propertySourceGroups;
        }

        public ImportPropertyItems ImportPropertyItems { get; private set; }

        public PropertySourceGroups PropertySourceGroups { get; private set; }
    }

    /// <summary>
    /// Interprets a source's rows: with a loader, checks each item row and sets the values at
    /// the end, so that a source with an error anywhere changes nothing; with source contents,
    /// collects the rows; with readOnlyComments, only takes up the comments for the next export.
    /// </summary>
    public class PropertyLoaderFileDataInterpreter
    {
        private PropertyLoaderContext mPropertyLoaderContext;
        private SequenceFileLoader mSequenceFileLoader;
        private SourceContents mSourceContents;
        private NumberFormatInfo mNumberFormat;
        private bool mReadOnlyComments;
        /// <summary>
        /// Column indexes by name, any case; null until the header is read.
        /// </summary>
        private Dictionary<string, int> mColumns;
        private List<IList<string>> mComments = new List<IList<string>>();
        private List<Action> mValuesToSet = new List<Action>();

        /// <summary>
        /// supportsAliases and supportsGroups are taken as the plugin passes them; this stand-in
        /// always reads both.
        /// </summary>
        public PropertyLoaderFileDataInterpreter(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, SourceContents sourceContents,
            ImportPluginOptions importPluginOptions, bool readOnlyComments, bool supportsAliases, bool supportsGroups, PropertyLoaderSource source)
        {
            mPropertyLoaderContext = propertyLoaderContext;
            mSequenceFileLoader = sequenceFileLoader;
            mSourceContents = sourceContents;
            mNumberFormat = MiscHelper.GetNumberFormat(importPluginOptions.DecimalPoint);
            mReadOnlyComments = readOnlyComments;
        }

        public void InterpretLine(IList<string> cells, int lineNo)
        {
            if (cells[0].StartsWith("#", StringComparison.Ordinal))
            {
                mComments.Add(cells);
                return;
            }

            List<IList<string>> comments = mComments;
            mComments = new List<IList<string>>();
            if (mColumns == null)
            {
                ReadHeader(cells, lineNo);
                if (mReadOnlyComments)
                {
                    mSequenceFileLoader.HeaderComments = comments;
                }
            }
            else if (mSequenceFileLoader == null)
            {
                ImportPropertyItem item = new ImportPropertyItem();
                item.Sequence = GetCell(cells, "Sequence");
                item.Category = GetCell(cells, "Category");
                item.Property = GetCell(cells, "Property");
                item.Alias = GetCell(cells, "Alias");
                item.Value = GetCell(cells, "Value");
                mSourceContents.ImportPropertyItems.Add(item);
                if (!mSourceContents.PropertySourceGroups.Contains(item.Category))
                {
                    mSourceContents.PropertySourceGroups.Add(item.Category);
                }
            }
            else
            {
                SequenceFileItem item = mSequenceFileLoader.Items.Find(candidate =>
                    PropertyItem.KeyColumns.All(column => !mColumns.ContainsKey(column) || candidate.GetKey(column) == GetCell(cells, column)));
                if (mReadOnlyComments)
                {
                    if (item != null)
                    {
                        item.Comments = comments;
                    }
                }
                else if (item == null)
                {
                    throw NewError(lineNo, "ITEM_NOT_FOUND");
                }
                else
                {
                    KeepValue(item.Variable, GetCell(cells, "Value"), lineNo);
                }
            }
        }

        /// <summary>
        /// Sets the values kept from the item rows.
        /// </summary>
        public void ProcessEndOfSource()
        {
            mValuesToSet.ForEach(setValue => setValue());
        }

        public void ValidateEndOfFile()
        {
            if (!mReadOnlyComments && mColumns == null)
            {
                // Not the interpreter's exception, so that the reader names the last line.
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "HEADER_MISSING"));
            }
        }

        public void HandleUnprocessedCommentsAtEndOfFile()
        {
            if (mReadOnlyComments)
            {
                mSequenceFileLoader.TrailingComments = mComments;
            }
        }

        private void ReadHeader(IList<string> cells, int lineNo)
        {
            mColumns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < cells.Count; index++)
            {
                mColumns[cells[index].Trim()] = index;
            }

            if (!mReadOnlyComments && !(mColumns.ContainsKey("Value") && (mColumns.ContainsKey("Property") || mColumns.ContainsKey("Alias"))))
            {
                throw NewError(lineNo, "HEADER_COLUMNS_MISSING");
            }
        }

        private string GetCell(IList<string> cells, string column)
        {
            int index;
            return mColumns.TryGetValue(column, out index) && index < cells.Count ? cells[index] : "";
        }

        /// <summary>
        /// Checks a value against its variable's type and keeps it to be set at the end.
        /// </summary>
        private void KeepValue(PropertyObject variable, string text, int lineNo)
        {
            double number;
            bool boolean;
            if (variable.Type == PropertyValueTypes.PropValType_Number)
            {
                if (!double.TryParse(text, NumberStyles.Float, mNumberFormat, out number))
                {
                    throw NewError(lineNo, "INVALID_NUMBER", text);
                }

                mValuesToSet.Add(() => variable.SetValNumber("", PropertyOptions.PropOption_NoOptions, number));
            }
            else if (variable.Type == PropertyValueTypes.PropValType_Boolean)
            {
                if (!bool.TryParse(text, out boolean))
                {
                    throw NewError(lineNo, "INVALID_BOOLEAN", text);
                }

                mValuesToSet.Add(() => variable.SetValBoolean("", PropertyOptions.PropOption_NoOptions, boolean));
            }
            else
            {
                mValuesToSet.Add(() => variable.SetValString("", PropertyOptions.PropOption_NoOptions, text));
            }
        }

        private PropertyLoaderInterpreterException NewError(int lineNo, string key, params string[] args)
        {
            return new PropertyLoaderInterpreterException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, key, args), lineNo);
        }
    }

    /// <summary>
    /// Makes the rows of an export from the loader's items, with the comments taken up from the
    /// existing file back in their places.
    /// </summary>
    public class PropertyLoaderFileDataCreator
    {
        private SequenceFileLoader mSequenceFileLoader;
        private ExportPluginOptions mExportPluginOptions;
        private NumberFormatInfo mNumberFormat;

        public PropertyLoaderFileDataCreator(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExportPluginOptions exportPluginOptions)
        {
            mSequenceFileLoader = sequenceFileLoader;
            mExportPluginOptions = exportPluginOptions;
            mNumberFormat = MiscHelper.GetNumberFormat(exportPluginOptions.DecimalPoint);
        }

        /// <summary>
        /// The header, then a row an item; FlattenPropertyLoaderFile is carried, and this
        /// stand-in writes the one layout.
        /// </summary>
        public LinkedList<List<CellData>> GetDataToInsertInFile()
        {
            ExportPluginOptions options = mExportPluginOptions;
            List<string> columns = new string[] { options.AddSequenceInformation ? "Sequence" : null, options.AddCategoryInformation ? "Category" : null,
                options.UseAliasNameColumn ? "Alias" : "Property", "Value", options.AddTypeInformation ? "Type" : null }.Where(column => column != null).ToList();
            List<IList<string>> lines = new List<IList<string>>(mSequenceFileLoader.HeaderComments);
            lines.Add(columns);
            foreach (SequenceFileItem item in mSequenceFileLoader.Items)
            {
                lines.AddRange(item.Comments);
                lines.Add(columns.ConvertAll(column => GetCell(item, column)));
            }

            lines.AddRange(mSequenceFileLoader.TrailingComments);
            return new LinkedList<List<CellData>>(lines.Select(cells => cells.Select(cell => new CellData(cell)).ToList()));
        }

        private string GetCell(SequenceFileItem item, string column)
        {
            PropertyValueTypes type = item.Variable.Type;
            if (column == "Value")
            {
                return type == PropertyValueTypes.PropValType_Number
                    ? item.Variable.GetValNumber("", PropertyOptions.PropOption_NoOptions).ToString(mNumberFormat)
                    : item.Variable.ToString();
            }

            return column == "Type" ? type.ToString().Replace("PropValType_", "") : item.GetKey(column);
        }
    }
}
