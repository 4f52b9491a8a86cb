// The start: a short host that finds the plugin through MEF and runs one of its operations on the
// files that the user names.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace DALDEVO.Example
{
    /// <summary>
    /// The host's part: finds the plugins and builds the context of an operation.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Composes MEF over the built plugin assembly and takes the plugins it exports.
        /// </summary>
        public static IPropertyLoaderPlugins FindPlugins()
        {
            // Loads only DALDEVO.dll from the program's own folder. GetExportedValue throws unless
            // exactly one IPropertyLoaderPlugins export is found, and Main reports that as an
            // error.
            AssemblyCatalog catalog = new AssemblyCatalog(Path.Combine(AppContext.BaseDirectory, "DALDEVO.dll"));
            return new CompositionContainer(catalog).GetExportedValue<IPropertyLoaderPlugins>();
        }

        /// <summary>
        /// The context of an operation on sourceLocation, with the plugin's option types loaded.
        /// </summary>
        public static PropertyLoaderContext CreateContext(Operation operation, SequenceFile sequenceFile, string sourceLocation)
        {
            PropertyLoaderContext context = new PropertyLoaderContext();
            // The engine reads OptionTypes.json from the program's folder each time a named type
            // is instanced, so the plugin's option types depend on that file being there.
            context.Engine = new Engine(Path.Combine(AppContext.BaseDirectory, "OptionTypes.json"));
            context.Operation = operation;
            context.SequenceContext = new SequenceContext(sequenceFile);
            context.SourceLocation = sourceLocation;
            return context;
        }

        /// <summary>
        /// Sets each "--field value" pair on the plugin's options, as the field's type wants it;
        /// "--station-decimal X" sets the station's decimal point.
        /// </summary>
        public static void SetOptions(PropertyLoaderContext context, PropertyObject options, string[] pairs)
        {
            // Walks the arguments two at a time. A trailing name with no value is skipped: for
            // ["--DecimalPoint", ",", "--FileFormatType"], only DecimalPoint is set.
            for (int index = 0; index + 1 < pairs.Length; index += 2)
            {
                // TrimStart removes every leading dash, so "-DecimalPoint" and "--DecimalPoint"
                // name the same field.
                string field = pairs[index].TrimStart('-');
                string value = pairs[index + 1];
                // station-decimal is checked before any option lookup because it is not among the
                // plugin's options. Any other name must exist in options, or GetPropertyObject
                // throws ArgumentException and Main prints its message.
                if (field == "station-decimal")
                {
                    // Engine.GetLocalizedDecimalPoint returns this value, so it changes the
                    // decimal point that the station option reports.
                    context.Engine.StationDecimalPoint = value;
                }
                else if (options.GetPropertyObject(field, PropertyOptions.PropOption_NoOptions).Type == PropertyValueTypes.PropValType_Number)
                {
                    // Reached only when the option already holds a Number. Invariant parsing
                    // accepts "1.5" but not "1,5", and text that is not a number throws
                    // FormatException.
                    options.SetValNumber(field, PropertyOptions.PropOption_NoOptions, double.Parse(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    // Every non-Number option is set as a String, so a Boolean option given here
                    // becomes a String.
                    options.SetValString(field, PropertyOptions.PropOption_NoOptions, value);
                }
            }
        }
    }

    public static class Program
    {
        private const string Usage = "usage: info\n       export|import|validate|list <sequence.json> <file.csv> [--DecimalPoint X] [--OptionalColumnsToExport N] [--FileFormatType N] [--station-decimal X]";

        public static int Main(string[] args)
        {
            try
            {
                // Plugins are composed before the arguments are checked, so a missing assembly
                // fails even when the arguments are wrong.
                IPropertyLoaderPlugins plugins = Host.FindPlugins();
                // "info" counts only when it is the sole argument; "info x y" falls through to Run
                // and ends in the usage error.
                if (args.Length == 1 && args[0] == "info")
                {
                    PrintInformation(plugins);
                    return 0;
                }

                if (args.Length < 3)
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }

                // Runs only the first exported plugin, while "info" lists them all. First throws
                // when there are none, and that is caught below.
                Run(plugins.First(), args);
                return 0;
            }
            catch (Exception ex)
            {
                // Every failure ends here with its message on standard error and exit code 1,
                // including an unknown command, whose message is the usage text.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static void PrintInformation(IPropertyLoaderPlugins plugins)
        {
            Console.WriteLine("{0} plugin(s)", plugins.Count);
            foreach (IPropertyLoaderPlugin plugin in plugins)
            {
                PropertyLoaderPluginInfo information = new PropertyLoaderPluginInfo();
                OverrideOptions overrideOptions = new OverrideOptions();
                plugin.GetPluginInformation(information);
                // A null context is passed, so the override options are read without any
                // operation.
                plugin.GetOverrideOption(null, overrideOptions);
                Console.WriteLine("{0}: {1}, {2} (.{3}, {4}, {5})", information.Id, information.Description, information.FormatDescription, information.Extension, information.Type, information.IconName);
                Console.WriteLine("aliases: {0}, groups: {1}", overrideOptions.SupportsAliases, overrideOptions.SupportsGroups);
            }
        }

        private static void Run(IPropertyLoaderPlugin plugin, string[] args)
        {
            string command = args[0];
            string file = args[2];
            SequenceFile sequenceFile = new SequenceFile(args[1]);
            // Every command except export gets the import operation, including validate, list and
            // unknown ones. An unknown command throws only after the sequence file is loaded and
            // the options are set.
            PropertyLoaderContext context = Host.CreateContext(command == "export" ? Operation.OPERATION_EXPORT : Operation.OPERATION_IMPORT, sequenceFile, file);
            PropertyObject options = plugin.GetPluginSpecificOptions(context);
            // Must follow GetPluginSpecificOptions, because the command-line values overwrite the
            // values in the options object the plugin returned.
            Host.SetOptions(context, options, args.Skip(3).ToArray());

            SequenceFileLoader loader = new SequenceFileLoader(sequenceFile);
            string summary;
            if (command == "export")
            {
                plugin.Export(context, loader, new ExportOptions(), options, out summary);
                // Echoes the file that Export has just written to the same path.
                Console.Write(File.ReadAllText(file));
            }
            else if (command == "import")
            {
                plugin.Import(context, loader, new ImportOptions(), options, out summary);
                // Prints each variable after the import, so the values shown are the ones the
                // import set.
                loader.Items.ForEach(item => Console.WriteLine("{0} = {1}", GetName(item), item.Variable));
            }
            else if (command == "validate")
            {
                plugin.ValidateImport(context, loader, new ImportOptions(), options);
                Console.WriteLine("{0} is valid", file);
            }
            else if (command == "list")
            {
                ImportPropertyItems items = new ImportPropertyItems();
                PropertySourceGroups groups = new PropertySourceGroups();
                // Listing collects items and groups straight from the file; the loader built above
                // is not used.
                plugin.GetImportPropertyItems(context, items, groups, new Options(), options);
                items.ForEach(item => Console.WriteLine("{0} = {1}", GetName(item), item.Value));
                Console.WriteLine("groups: {0}", string.Join(", ", groups));
            }
            else
            {
                throw new ArgumentException(Usage);
            }
        }

        /// <summary>
        /// An item's name: its sequence, category and property, and its alias if it has one.
        /// </summary>
        private static string GetName(PropertyItem item)
        {
            // Empty parts are dropped. A file-level item with Sequence "", Category "Limits",
            // Property "Max" and Alias "M" prints as "Limits.Max (M)".
            return string.Join(".", new string[] { item.Sequence, item.Category, item.Property }.Where(name => name.Length > 0)) + (item.Alias.Length > 0 ? " (" + item.Alias + ")" : "");
        }
    }
}
