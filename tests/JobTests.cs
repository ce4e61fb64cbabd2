/*
 * Exercises ReportProcessor end to end with xUnit. Process writes a config file naming the
 * actions, runs Processor.ProcessFile as for a dropped file, and reads the saved .xlsx back with
 * NPOI. Execute instead opens a .csv through the Excel types and runs
 * ActionExecutor.ExecuteActions on the used range directly. Each test gets its own folder and
 * shares the config file, and Dispose removes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

// The tests share ReportProcessor's config file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReportProcessor.Tests
{
    public class JobTests : IDisposable
    {
        // Where ConfigManager looks for it: the running program's name with ".config.json", in the folder it runs in.
        private static readonly string ConfigPath = Path.ChangeExtension(AppDomain.CurrentDomain.FriendlyName, ".config.json");

        /// <summary>
        /// Default layout: a title row, a header row, group labels, employee rows with an empty
        /// first column, and total rows. Quoted names hold commas and some hours are blank.
        /// </summary>
        private const string Payroll = "Payroll Report\n"
            + ",Employee,Employee Pay Rate,Transaction Pay Rate,PTO Regular,EST Regular,Holiday Regular,Bereavement Regular\n"
            + "Sales\n,\"Young, Zoe\",20,25,8,2\n,\"Adams, Al\",18,20,,4,8\nSales Total\n"
            + "Support\n,Moss,15,16,4,,,8\nSupport Total\nReport Total\n";

        /// <summary>
        /// Both groups list employees out of order, so sorting and subtotals can be checked per
        /// group.
        /// </summary>
        private const string Groups = ",Employee,Rate,Hrs\nSales\n,Ann,10,1\n,Cy,30,3\n,Bob,20,2\nSales Total\nOps\n,Dee,40,4\n,Al,50,5\nOps Total\nReport Total\n";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh folder.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            File.Delete(ConfigPath);
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static ISheet Sheet(string xlsx)
        {
            using (var stream = File.OpenRead(xlsx)) return new XSSFWorkbook(stream).GetSheetAt(0);
        }

        // Each row's cells joined by "|", without trailing empty cells.
        private static string[] Rows(ISheet sheet)
        {
            // A row missing from the sheet gives "". LastCellNum is one past the last cell and -1
            // for a row without cells, hence Math.Max, and trailing empties vanish: a label row
            // with 0 in columns 6 and 10 reads "Sales|||||0||||0".
            return Enumerable.Range(0, sheet.LastRowNum + 1)
                .Select(r => sheet.GetRow(r))
                .Select(row => row == null ? "" : string.Join("|", Enumerable.Range(0, Math.Max(0, (int)row.LastCellNum)).Select(c => row.GetCell(c)?.ToString())).TrimEnd('|'))
                .ToArray();
        }

        private static string Fill(ISheet sheet, int row)
        {
            // ARGBHex starts with the alpha byte, so Substring(2) leaves RRGGBB, e.g. FFFFFFCC
            // becomes FFFFCC.
            return ((XSSFColor)sheet.GetRow(row).GetCell(0).CellStyle.FillForegroundColorColor).ARGBHex.Substring(2);
        }

        // Processes the report as a dropped file is processed, with these actions in the config file.
        private ISheet Process(string input, string actions, Action<int, int, string> updateStatus = null)
        {
            // The name has no folder, so the output is expected beside the input.
            File.WriteAllText(ConfigPath, "{'HeaderRow':1,'OutputFileName':'{filename}_out.xlsx','Actions':" + actions + "}");
            Processor.ProcessFile(input, updateStatus);
            return Sheet(Path.Combine(dir, Path.GetFileNameWithoutExtension(input) + "_out.xlsx"));
        }

        // Runs the actions on the used range of the .csv report opened in Excel, and saves the result.
        private ISheet Execute(string csv, string actions)
        {
            // Excel counts sheets from 1, so the .csv's only sheet is index 1.
            var book = new Excel.Application().Workbooks.Open(Write("report.csv", csv));
            var config = new ProcessorConfig { Actions = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(actions) };
            ActionExecutor.ExecuteActions(((Excel._Worksheet)book.Sheets[1]).UsedRange, config);
            book.SaveAs(Path.Combine(dir, "report.xlsx"), Excel.XlFileFormat.xlOpenXMLWorkbook);
            return Sheet(Path.Combine(dir, "report.xlsx"));
        }

        [Fact]
        public void Start_OpensTheWindowAskingForADrop()
        {
            using (var form = new MainForm())
            {
                Assert.Equal("Report Processor", form.Text);
                Assert.True(form.AllowDrop);
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "Drop your .xls, .xlsx, or .csv file here.");
            }
        }

        [Theory]
        [InlineData(".csv")]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void Drop_RunsEachActionWithProgressAndSavesXlsx(string extension)
        {
            // For .xls and .xlsx, the same path is then overwritten with a workbook holding the
            // same cells.
            var input = Write("report" + extension, "Name,Hrs,Pay\nAnn,2,5\n");
            if (extension != ".csv")
            {
                var book = extension == ".xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
                var report = book.CreateSheet("Report");
                report.CreateRow(0).CreateCell(0).SetCellValue("Name");
                report.GetRow(0).CreateCell(1).SetCellValue("Hrs");
                report.GetRow(0).CreateCell(2).SetCellValue("Pay");
                report.CreateRow(1).CreateCell(0).SetCellValue("Ann");
                report.GetRow(1).CreateCell(1).SetCellValue(2);
                report.GetRow(1).CreateCell(2).SetCellValue(5);
                using (var stream = File.Create(input)) book.Write(stream);
            }
            var steps = new List<string>();
            var sheet = Process(input, "[{'action':'renameColumn','from':'Pay','to':'Rate'},{'action':'insertColumn','afterColumnHeader':'Rate','newHeader':'Amt'},"
                + "{'action':'populateColumn','targetHeader':'Amt','formula':'Hrs * Rate'}]", (step, total, text) => steps.Add($"{step}/{total} {text}"));
            // The callback gets the one-based step, the action count and the action's name.
            Assert.Equal(new[] { "1/3 Executing: renameColumn", "2/3 Executing: insertColumn", "3/3 Executing: populateColumn" }, steps);
            // Actions run in order, so the formula sees Pay already renamed to Rate: Amt is 2 × 5
            // = 10.
            Assert.Equal(new[] { "Name|Hrs|Rate|Amt", "Ann|2|5|10" }, Rows(sheet));
        }

        [Fact]
        public void Drop_RejectsUnsupportedAndMissingFiles()
        {
            Assert.Equal("Unsupported file type.", Assert.Throws<Exception>(() => Processor.ProcessFile(Write("report.txt", "Name\n"))).Message);
            Assert.Equal("Input file not found.", Assert.Throws<FileNotFoundException>(() => Processor.ProcessFile(Path.Combine(dir, "none.csv"))).Message);
        }

        [Fact]
        public void Config_FirstRunWritesAndUsesDefaultsLaterRunsUseTheEditedFile()
        {
            File.Delete(ConfigPath);
            var input = Write("payroll.csv", Payroll);
            var output = Path.Combine(dir, $"payroll_final_{DateTime.Now:yyyy-MM-dd}");
            Processor.ProcessFile(input);
            var first = Rows(Sheet(output + ".xlsx"));
            // The defaults rename headers, sort employees by name within each group, set PTO Amt
            // to PTO Hrs × Tx Rate (8 × 25 = 200, 4 × 16 = 64), add the hour columns (8 + 2 = 10,
            // 4 + 8 = 12) and total each group and the report.
            Assert.Equal(new[]
            {
                "Payroll Report",
                "|Employee|EE Rate|Tx Rate|PTO Hrs|PTO Amt|EST Hrs|Holiday Hrs|Bereavement Hrs|Total Time-Off Hrs",
                "Sales|||||0||||0",
                "|Adams, Al|18|20||0|4|8||12",
                "|Young, Zoe|20|25|8|200|2|||10",
                "Sales Total|0|||8|200|6|8|0|22",
                "Support|||||0||||0",
                "|Moss|15|16|4|64|||8|12",
                "Support Total|0|||4|64|0|0|8|12",
                "Report Total|0|||12|264|6|8|8|34",
            }, first);
            // The written config gives the same rows, and because the name is taken, " (1)" is
            // added instead of overwriting.
            Processor.ProcessFile(input);
            Assert.Equal(first, Rows(Sheet(output + " (1).xlsx")));
            // The written config holds the sort direction as "asc", so "desc" must put Young first
            // in Sales.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("\"asc\"", "\"desc\""));
            Processor.ProcessFile(input);
            Assert.Equal("|Young, Zoe|20|25|8|200|2|||10", Rows(Sheet(output + " (2).xlsx"))[3]);
        }

        [Fact]
        public void Config_SkipsUnderscoreActionsAndReportsUnknownOnes()
        {
            var console = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(console);
            try
            {
                var sheet = Process(Write("report.csv", "Name,Pay\nAnn,5\n"), "[{'action':'_renameColumn','from':'Pay','to':'Rate'},{'action':'frobnicate'},{'action':'renameColumn','from':'Name','to':'Who'}]");
                // The underscore action is skipped, so Pay keeps its name, and the unknown action
                // does not stop the rename after it.
                Assert.Equal(new[] { "Who|Pay", "Ann|5" }, Rows(sheet));
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("Unknown action type: frobnicate", console.ToString());
        }

        [Fact]
        public void Output_NamesTheFileInTheFolderIncrementsOrOverwrites()
        {
            var folder = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            // SerializeObject quotes the path and escapes any backslashes for JSON, and {yyyy}
            // becomes the current year.
            var config = "{'OutputFolder':" + JsonConvert.SerializeObject(folder) + ",'OutputFileName':'{filename}-{yyyy}.xlsx','Actions':[]}";
            File.WriteAllText(ConfigPath, config);
            var input = Write("pay.csv", "Name\nAnn\n");
            Processor.ProcessFile(input);
            Processor.ProcessFile(input);
            // The third run, on input now holding Bob, must replace name.xlsx instead of writing
            // name (2).xlsx.
            File.WriteAllText(ConfigPath, config.Replace("'Actions'", "'OverwriteBehavior':'overwrite','Actions'"));
            Write("pay.csv", "Name\nBob\n");
            Processor.ProcessFile(input);
            var name = $"pay-{DateTime.Now.Year}";
            Assert.Equal(new[] { name + " (1).xlsx", name + ".xlsx" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(file => file));
            Assert.Equal(new[] { "Name", "Bob" }, Rows(Sheet(Path.Combine(folder, name + ".xlsx"))));
        }

        [Fact]
        public void RenameColumn_RenamesTheHeader()
        {
            Assert.Equal(new[] { "Name|Rate", "Ann|5" }, Rows(Execute("Name,Pay\nAnn,5\n", "[{'action':'renameColumn','from':'Pay','to':'Rate'}]")));
        }

        [Fact]
        public void InsertColumn_AddsAnEmptyColumnAfterTheHeader()
        {
            // Dept lands between Name and Pay, and Total after the last column; only Total is
            // filled.
            var sheet = Execute("Name,Pay\nAnn,5\n", "[{'action':'insertColumn','afterColumnHeader':'Name','newHeader':'Dept'},"
                + "{'action':'insertColumn','afterColumnHeader':'Pay','newHeader':'Total'},{'action':'sumColumns','sourceHeaders':['Pay'],'targetHeader':'Total'}]");
            Assert.Equal(new[] { "Name|Dept|Pay|Total", "Ann||5|5" }, Rows(sheet));
        }

        [Fact]
        public void PopulateColumn_ComputesTheFormulaPerRowBlankAsZeroLongestHeaderFirst()
        {
            // Hrs also ends PTO Hrs, so headers must be replaced longest first to get 8 × 25 =
            // 200. A blank counts as 0, and x gives #ERR.
            var sheet = Execute("Hrs,PTO Hrs,Tx Rate,PTO Amt\n1,8,25\n1,,25\n1,x,25\n", "[{'action':'populateColumn','targetHeader':'PTO Amt','formula':'PTO Hrs * Tx Rate'}]");
            Assert.Equal(new[] { "Hrs|PTO Hrs|Tx Rate|PTO Amt", "1|8|25|200", "1||25|0", "1|x|25|#ERR" }, Rows(sheet));
        }

        /// <summary>
        /// Patterns ignore case, and * stands for any text: gross* takes Gross Pay, *Rate takes Pay
        /// Rate and *our* takes Hours. Net Pay stays General.
        /// </summary>
        [Theory]
        [InlineData("[{'action':'formatColumn','columnHeader':'Amt','numberFormat':'0.00'},{'action':'formatColumn','columnHeader':'gross*','numberFormat':'0.00'},"
            + "{'action':'formatColumn','columnHeader':'*Rate','numberFormat':'0.00'},{'action':'formatColumn','columnHeader':'*our*','numberFormat':'0.00'}]")]
        [InlineData("[{'action':'formatColumn','columnHeader':['Amt','gross*','*Rate','*our*'],'numberFormat':'0.00'}]")]
        public void FormatColumn_FormatsTheColumnsTheHeaderPatternsMatch(string actions)
        {
            var row = Execute("Amt,Gross Pay,Net Pay,Pay Rate,Hours\n1,2,3,4,5\n", actions).GetRow(1);
            Assert.Equal(new[] { "0.00", "0.00", "General", "0.00", "0.00" }, Enumerable.Range(0, 5).Select(c => row.GetCell(c).CellStyle.GetDataFormatString()));
        }

        [Fact]
        public void SumColumns_AddsTheNumbersOfTheSourceColumnsPerRow()
        {
            // Missing is ignored; Ann gets 1 + 2 = 3, and Bob's blank and x give 0.
            var sheet = Execute("Name,A,B,T\nAnn,1,2\nBob,,x\n", "[{'action':'sumColumns','sourceHeaders':['A','B','Missing'],'targetHeader':'T'}]");
            Assert.Equal(new[] { "Name|A|B|T", "Ann|1|2|3", "Bob||x|0" }, Rows(sheet));
        }

        [Fact]
        public void RemoveColumn_RemovesTheColumnsThePatternsMatch()
        {
            var sheet = Execute("Name,Gross Pay,Net Pay,Pay Rate\nAnn,1,2,3\n", "[{'action':'removeColumn','columnHeader':['Gross*','*Rate']}]");
            Assert.Equal(new[] { "Name|Net Pay", "Ann|2" }, Rows(sheet));
        }

        [Fact]
        public void ReorderColumns_MovesTheNamedColumnsToTheFront()
        {
            // Columns not named keep their old order after the named ones.
            Assert.Equal(new[] { "D|B|A|C", "4|2|1|3" }, Rows(Execute("A,B,C,D\n1,2,3,4\n", "[{'action':'reorderColumns','columnOrder':['D','B']}]")));
        }

        /// <summary>
        /// 13434879 is 0xCCFFFF, so red FF, green FF, blue CC gives FFFFCC. The totals then take
        /// their defaults.
        /// </summary>
        [Theory]
        [InlineData(",'groupHeaderColor':'LightYellow','groupTotalColor':'#FFA07A','reportTotalColor':[211,211,211]", "FFFFCC", "FFA07A", "D3D3D3")]
        [InlineData(",'groupHeaderColor':13434879", "FFFFCC", "00B0F0", "D9D9D9")]
        public void UpdateSubtotals_SumsGroupsAndReportTotalAndFillsThem(string colours, string label, string groupTotal, string reportTotal)
        {
            var sheet = Execute(Groups, "[{'action':'updateSubtotals','excludeHeaders':['Rate']" + colours + "}]");
            // Rate is excluded, so its totals stay blank; Hrs gives 1 + 3 + 2 = 6, 4 + 5 = 9 and
            // 15.
            Assert.Equal(new[] { "|Employee|Rate|Hrs", "Sales", "|Ann|10|1", "|Cy|30|3", "|Bob|20|2", "Sales Total|0||6", "Ops", "|Dee|40|4", "|Al|50|5", "Ops Total|0||9", "Report Total|0||15" }, Rows(sheet));
            // These zero-based rows are the group labels, group totals and report total.
            Assert.Equal(new[] { label, groupTotal, label, groupTotal, reportTotal }, new[] { 1, 5, 6, 9, 10 }.Select(r => Fill(sheet, r)));
        }

        [Fact]
        public void SortRows_SortsWithinEachGroup()
        {
            var sheet = Execute(Groups, "[{'action':'sortRows','sortBy':['Employee'],'sortDirections':['desc']}]");
            Assert.Equal(new[] { "|Employee|Rate|Hrs", "Sales", "|Cy|30|3", "|Bob|20|2", "|Ann|10|1", "Sales Total", "Ops", "|Dee|40|4", "|Al|50|5", "Ops Total", "Report Total" }, Rows(sheet));
        }

        [Fact]
        public void SortRows_SortsAllRowsAboveALastTotalWithoutGroupsNumbersByValue()
        {
            // With no groups, all rows above the final Total are sorted ascending, and Hrs sorts
            // as numbers: 2, 9, 10, not 10, 2, 9.
            var sheet = Execute(",Employee,Hrs\n,Cy,10\n,Ann,9\n,Bob,2\nTotal,,21\n", "[{'action':'sortRows','sortBy':['Hrs']}]");
            Assert.Equal(new[] { "|Employee|Hrs", "|Bob|2", "|Ann|9", "|Cy|10", "Total||21" }, Rows(sheet));
        }
    }
}
