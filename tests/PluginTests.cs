/*
 * Runs the one plugin that the example host finds through each part of its contract: information,
 * options, export, import, validation, listing and path checks. Every test writes its sequence
 * file, and its CSV file when one is given, into a temporary folder and builds a fresh context and
 * options object through Prepare, so Prepare must run before any plugin call. Import, Export and
 * Value wrap Prepare and then read the results back from the sequence file or from the written
 * file.
 */
using System;
using System.IO;
using System.Linq;
using DALDEVO.Example;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using Xunit;

namespace DALDEVO.Tests
{
    /// <summary>
    /// Runs the plugin as the example host finds it, on files made in a temporary folder.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// One file-global number and four locals of sequence Main, one of them nested, so that
        /// both categories and a dotted property path are covered.
        /// </summary>
        private const string SequenceJson = "{ \"FileGlobals\": { \"Count\": 3 }, \"Sequences\": { \"Main\": { \"Locals\": { \"Voltage\": 3.5, \"Name\": \"UUT\", \"Enabled\": true, \"Limits\": { \"Low\": 1 } } } } }";
        /// <summary>
        /// The header mixes case, so the row is expected to load however the column names are
        /// cased. "4,25" is quoted because the comma is both the delimiter and the decimal point
        /// given in the import tests, and it is expected to read as 4.25.
        /// </summary>
        private const string ValuesCsv = "Category,sequence,PROPERTY,Value\nLocals,Main,Voltage,\"4,25\"\nLocals,Main,Name,Board 7\nLocals,Main,Enabled,false\nLocals,Main,Limits.Low,-2\n";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own plugin lookup and
        /// temporary folder, and Dispose removes that folder.
        /// </summary>
        private IPropertyLoaderPlugin mPlugin = Host.FindPlugins().Single();
        private string mFolder = Directory.CreateTempSubdirectory().FullName;
        private string mFile;
        private SequenceFile mSequenceFile;
        private PropertyLoaderContext mContext;
        private PropertyObject mOptions;
        private string mSummary;

        public PluginTests()
        {
            mFile = mFolder + "/in.csv";
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Writes the sequence file and the CSV file (unless null) to the folder, and builds the
        /// context, the options and the loader of an operation on file.
        /// </summary>
        private SequenceFileLoader Prepare(Operation operation, string file, string csv, string json, params string[] options)
        {
            // The sequence file is always Sequence.json in the folder, so a relative CSV path
            // resolves beside it.
            File.WriteAllText(mFolder + "/Sequence.json", json);
            // A null csv leaves the file unwritten. Export relies on this, and so do the tests
            // that need a missing file.
            if (csv != null)
            {
                // Path.Combine returns file unchanged when it is absolute, so only relative names
                // land in the folder.
                File.WriteAllText(Path.Combine(mFolder, file), csv);
            }

            mSequenceFile = new SequenceFile(mFolder + "/Sequence.json");
            mContext = Host.CreateContext(operation, mSequenceFile, file);
            // Options come from the plugin for this context and only then receive the given
            // arguments, so this order must stay.
            mOptions = mPlugin.GetPluginSpecificOptions(mContext);
            Host.SetOptions(mContext, mOptions, options);
            return new SequenceFileLoader(mSequenceFile);
        }

        private void Import(string file, string csv, params string[] options)
        {
            SequenceFileLoader loader = Prepare(Operation.OPERATION_IMPORT, file, csv, SequenceJson, options);
            mPlugin.Import(mContext, loader, new ImportOptions(), mOptions, out mSummary);
        }

        private string[] Export(string file, string json, params string[] options)
        {
            SequenceFileLoader loader = Prepare(Operation.OPERATION_EXPORT, file, null, json, options);
            mPlugin.Export(mContext, loader, new ExportOptions(), mOptions, out mSummary);
            return File.ReadAllLines(file);
        }

        private string Value(string lookup)
        {
            return mSequenceFile.Data.GetPropertyObject(lookup, PropertyOptions.PropOption_NoOptions).ToString();
        }

        [Fact]
        public void HostFindsOnePluginWithItsInformation()
        {
            PropertyLoaderPluginInfo information = new PropertyLoaderPluginInfo();
            OverrideOptions overrideOptions = new OverrideOptions();
            mPlugin.GetPluginInformation(information);
            mPlugin.GetOverrideOption(null, overrideOptions);

            Assert.Single(Host.FindPlugins());
            Assert.Equal("41DC9DED-3DD3-4F46-89E2-BA08B660973B", information.Id);
            Assert.Equal("csv", information.Extension);
            Assert.True(overrideOptions.SupportsAliases && overrideOptions.SupportsGroups);
        }

        [Theory]
        [InlineData(Operation.OPERATION_CONFIGURE, false)]
        [InlineData(Operation.OPERATION_IMPORT, false)]
        [InlineData(Operation.OPERATION_EXPORT, true)]
        public void OptionsObjectFitsTheOperation(Operation operation, bool export)
        {
            Prepare(operation, "any.csv", null, SequenceJson);

            // Every operation starts with an empty DecimalPoint, and only export adds the column
            // choice.
            Assert.Equal("", mOptions.GetValString("DecimalPoint", PropertyOptions.PropOption_NoOptions));
            Assert.Equal(export, mOptions.Exists("OptionalColumnsToExport", PropertyOptions.PropOption_NoOptions));
        }

        [Fact]
        public void ExportWritesTheChosenColumnsAndKeepsTheCommentsOfAnExistingFile()
        {
            // The subfolder "new" is never made here, so the export is expected to create it.
            string file = mFolder + "/new/out.csv";
            string[] lines = Export(file, SequenceJson, "--OptionalColumnsToExport", "7", "--DecimalPoint", ",");
            Assert.Equal(new[] { "Sequence,Category,Property,Value,Type", ",FileGlobals,Count,3,Number", "Main,Locals,Voltage,\"3,5\",Number",
                "Main,Locals,Name,UUT,String", "Main,Locals,Enabled,True,Boolean", "Main,Locals,Limits.Low,1,Number" }, lines);

            // Inserts a comment line after the first data row. The second export must keep it in
            // place and back up the old file.
            File.WriteAllLines(file, lines.Take(2).Append("# checked, by hand").Concat(lines.Skip(2)));
            lines = Export(file, SequenceJson);

            // With no options the export falls back to its defaults: no Type column and "." as the
            // decimal point.
            Assert.Equal(new[] { "Sequence,Category,Property,Value", ",FileGlobals,Count,3", "# checked, by hand", "Main,Locals,Voltage,3.5" }, lines.Take(4));
            // The backup holds the six exported lines plus the inserted comment, which makes
            // seven.
            Assert.Equal(7, File.ReadAllLines(file + ".bak").Length);
        }

        [Fact]
        public void ImportSetsTheFileValuesOnTheSequenceFile()
        {
            Import(mFile, ValuesCsv, "--DecimalPoint", ",");

            Assert.Equal(new[] { "4.25", "Board 7", "False", "-2" }, new[] { "Voltage", "Name", "Enabled", "Limits.Low" }.Select(name => Value("Sequences.Main.Locals." + name)));
        }

        [Fact]
        public void ValidateNamesTheFileAndLineOfABadRowAndChangesNothing()
        {
            SequenceFileLoader loader = Prepare(Operation.OPERATION_IMPORT, mFile, "Property,Category,Value\nVoltage,Locals,7\nEnabled,Locals,maybe\n", SequenceJson);

            string message = Assert.Throws<InvalidDataException>(() => mPlugin.ValidateImport(mContext, loader, new ImportOptions(), mOptions)).Message;

            Assert.Contains(mFile + Environment.NewLine + "Line: 3", message);
            Assert.Equal("3.5", Value("Sequences.Main.Locals.Voltage"));
        }

        [Fact]
        public void ListingGivesTheItemsAndGroupsOfAFile()
        {
            ImportPropertyItems items = new ImportPropertyItems();
            PropertySourceGroups groups = new PropertySourceGroups();
            // The leading comment line is skipped. Groups are the distinct categories in the order
            // they first appear.
            Prepare(Operation.OPERATION_IMPORT, mFile, "# note\nCategory,Property,Value\nFileGlobals,Count,4\nLocals,Voltage,1\nLocals,Name,x\n", SequenceJson);

            mPlugin.GetImportPropertyItems(mContext, items, groups, new Options(), mOptions);

            Assert.Equal(new[] { "Count=4", "Voltage=1", "Name=x" }, items.Select(item => item.Property + "=" + item.Value));
            Assert.Equal(new[] { "FileGlobals", "Locals" }, groups);
        }

        [Fact]
        public void ExportNeedsTheCategoryColumnOrAnAliasForEveryItem()
        {
            // Every item has an alias here, so the export may leave out the category column.
            // SequenceJson has no aliases, so with "1" the export is refused.
            string aliased = "{ \"Locals\": { \"A\": 1, \"B\": \"b\" }, \"Aliases\": { \"Locals.A\": \"First\", \"Locals.B\": \"Second\" } }";

            Assert.Equal(new[] { "Alias,Value", "First,1", "Second,b" }, Export(mFolder + "/alias.csv", aliased, "--OptionalColumnsToExport", "0"));
            string message = Assert.Throws<InvalidDataException>(() => Export(mFolder + "/plain.csv", SequenceJson, "--OptionalColumnsToExport", "1")).Message;
            Assert.Contains("category column", message);
        }

        [Fact]
        public void PathsAreRefusedWhenEmptyOrOfAnotherExtensionAndExportPathsWhenRelative()
        {
            // An empty location is rejected before the file is looked for.
            Assert.Contains("No file location", Assert.Throws<InvalidDataException>(() => Import("", null)).Message);
            // The file exists and holds valid rows. Only its extension makes the import fail.
            Assert.Contains("extension", Assert.Throws<InvalidDataException>(() => Import(mFolder + "/in.txt", ValuesCsv)).Message);
            // Export demands an absolute path, while the import at 426 accepts a relative one.
            Assert.Throws<InvalidDataException>(() => Export("relative.csv", SequenceJson));
        }

        [Theory]
        [InlineData("<StationOptionsDecimalPoint>")]
        [InlineData(",;")]
        public void DecimalPointComesFromTheStationMarkerOrTheFirstCharacterOfTheValue(string decimalPoint)
        {
            // The station's decimal point is a comma. The marker takes it from the station, and
            // ",;" uses only its first character. Both cases must read "4,25" as 4.25.
            Import(mFile, ValuesCsv, "--station-decimal", ",", "--DecimalPoint", decimalPoint);

            Assert.Equal("4.25", Value("Sequences.Main.Locals.Voltage"));
        }

        [Fact]
        public void RelativePathIsFoundBesideTheSequenceFileAndAMissingOneWithATabGetsTheHint()
        {
            Import("found.csv", "Category,Property,Value\nFileGlobals,Count,8\n");
            Assert.Equal("8", Value("FileGlobals.Count"));

            // In this literal "\t" is a tab, so the missing path holds one and the message is
            // expected to carry the escaping hint.
            Assert.Contains("backslashes", Assert.Throws<FileNotFoundException>(() => Import("C:\temp.csv", null)).Message);
        }

        [Fact]
        public void FileWithNoHeaderFailsNamingItsLastLine()
        {
            Assert.Contains("Line: 3", Assert.Throws<InvalidDataException>(() => Import(mFile, "# one\n# two\n# three\n")).Message);
        }
    }
}
