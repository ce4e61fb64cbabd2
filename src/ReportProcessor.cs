/*
 * Opens a dropped .xls, .xlsx or .csv file in Excel through COM interop, hands the first
 * worksheet's used range and a JSON-driven list of actions to ActionExecutor.ExecuteActions, and
 * saves the result as an .xlsx. ConfigManager reads the config file and writes a default one on
 * first use. MainForm runs Processor.ProcessFile on a background task and sends its progress
 * callbacks back to the UI thread through Invoke. ProcessFile builds the output name from a
 * template and closes and releases Excel in a finally block whether or not processing succeeded.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ReportProcessor
{
    /// <summary>
    /// Property initializers act as fallbacks, because Json.NET leaves a property at its
    /// initializer value when the JSON omits it.
    /// </summary>
    public class ProcessorConfig
    {
        /// <summary>
        /// ProcessFile compares this value literally with "same" to mean the input file's folder;
        /// any other value is used as a directory path.
        /// </summary>
        public string OutputFolder { get; set; } = "same";
        public int HeaderRow { get; set; } = 1;
        /// <summary>
        /// {filename} becomes the input name without its extension; any other brace group is
        /// treated as a DateTime custom format string.
        /// </summary>
        public string OutputFileName { get; set; } = "{filename}_modified.xlsx";
        /// <summary>
        /// Only "increment", in any letter case, changes the save path; any other value leaves it
        /// as built.
        /// </summary>
        public string OverwriteBehavior { get; set; } = "increment";

        /// <summary>
        /// Each entry is a loose key/value bag selected by its "action" key; after a round trip
        /// through the file, Json.NET gives list values back as JArray and numbers as long, not as
        /// the List types used in the default.
        /// </summary>
        public List<Dictionary<string, object>> Actions { get; set; } = new();
    }
    public static class ConfigManager
    {
        /// <summary>
        /// A process named ReportProcessor.exe gets "ReportProcessor.config.json"; the path is
        /// relative, so it resolves against the current working directory.
        /// </summary>
        private static string configPath = Path.ChangeExtension(AppDomain.CurrentDomain.FriendlyName, ".config.json");
        /// <summary>
        /// Runs on every ProcessFile call, so edits to the file take effect on the next drop; an
        /// existing file is never overwritten.
        /// </summary>
        public static ProcessorConfig LoadOrCreateDefault()
        {
            if (!File.Exists(configPath))
            {
                var defaultConfig = new ProcessorConfig
                {
                    HeaderRow = 2,
                    OutputFolder = "same",
                    OutputFileName = "{filename}_final_{yyyy-MM-dd}.xlsx",
                    OverwriteBehavior = "increment",
                    Actions = new List<Dictionary<string, object>>
                    {
						#region Default ReportProcessor.config.json
						new()
                        {
                            // Later entries refer to columns by the names given here (PTO Hrs, Tx
                            // Rate), so these renames have to come earlier in the list than the
                            // entries that use them.
                            ["action"] = "renameColumn",
                            ["from"] = "Employee Pay Rate",
                            ["to"] = "EE Rate"
                        },
                        new()
                        {
                            ["action"] = "renameColumn",
                            ["from"] = "Transaction Pay Rate",
                            ["to"] = "Tx Rate"
                        },
                        new()
                        {
                            ["action"] = "renameColumn",
                            ["from"] = "PTO Regular",
                            ["to"] = "PTO Hrs"
                        },
                        new()
                        {
                            ["action"] = "insertColumn",
                            ["afterColumnHeader"] = "PTO Hrs",
                            ["newHeader"] = "PTO Amt"
                        },
                        new()
                        {
                            ["action"] = "renameColumn",
                            ["from"] = "EST Regular",
                            ["to"] = "EST Hrs"
                        },
                        new()
                        {
                            ["action"] = "renameColumn",
                            ["from"] = "Holiday Regular",
                            ["to"] = "Holiday Hrs"
                        },
                        new()
                        {
                            ["action"] = "renameColumn",
                            ["from"] = "Bereavement Regular",
                            ["to"] = "Bereavement Hrs"
                        },
                        new()
                        {
                            ["action"] = "populateColumn",
                            ["targetHeader"] = "PTO Amt",
                            ["formula"] = "PTO Hrs * Tx Rate"
                        },
                        new()
                        {
                            ["action"] = "formatColumn",
                            ["columnHeader"] = "PTO Amt",
                            ["numberFormat"] = "#.00;-#0.00;;"
                        },
						new()
                        {
                            ["action"] = "insertColumn",
                            ["afterColumnHeader"] = "Bereavement Hrs",
                            ["newHeader"] = "Total Time-Off Hrs"
                        },
                        new()
                        {
                            ["action"] = "sumColumns",
                            ["sourceHeaders"] = new List<string> { "PTO Hrs", "EST Hrs", "Holiday Hrs", "Bereavement Hrs" },
                            ["targetHeader"] = "Total Time-Off Hrs"
                        },
                        new()
                        {
                            ["action"] = "removeColumn",
                            ["columnHeader"] = "name of column to remove"
                        },
                        new()
                        {
                            ["action"] = "reorderColumns",
                            ["columnOrder"] = new List<string> { "" }
                        },

                        new()
                        {
                            ["action"] = "updateSubtotals",
                            ["excludeHeaders"] = new List<string> { "EE Rate", "Tx Rate" },
							["_comment"] = "The color choices below are optional - You can use Named color (LightYellow), HEX (#RRGGBB), RGB Array (255,255,204), or Excel integer (13434879) colors",
							["groupHeaderColor"] = new List<int> { 248, 237, 140 },
							["groupTotalColor"] = new List<int> { 255, 160, 122},
							["reportTotalColor"] = new List<int> { 211, 211, 211},
						},
						new()
                        {
                            ["action"] = "sortRows",
                            ["sortBy"] = new List<string> { "Employee" },
                            ["sortDirections"] = new List<string> { "asc" }
                        }
						#endregion
					}
				};
                // Indented output keeps the file readable for hand editing.
                File.WriteAllText(configPath, JsonConvert.SerializeObject(defaultConfig, Formatting.Indented));
            }
            // The file is read back even right after it was written, so both paths yield the same
            // deserialized shapes; malformed JSON throws here, and the form shows that error's
            // message.
            var loaded = JsonConvert.DeserializeObject<ProcessorConfig>(File.ReadAllText(configPath));
            // Prefixing an action name with "_" (for example "_sortRows") disables that entry
            // without deleting it; entries with no "action" key are kept.
            loaded.Actions.RemoveAll(action => action.ContainsKey("action") && Convert.ToString(action["action"]).StartsWith("_"));
            return loaded;
        }
    }
    public class MainForm : Form
    {
        private Label instructionLabel;
        private Label statusLabel;
        private ProgressBar progressBar;

        public MainForm()
        {
            Text = "Report Processor";
            Width = 500;
            Height = 200;
            AllowDrop = true;

            instructionLabel = new Label
            {
                Text = "Drop your .xls, .xlsx, or .csv file here.",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
            Controls.Add(instructionLabel);

            progressBar = new ProgressBar
            {
                Height = 20,
                Dock = DockStyle.Bottom,
                Visible = false
            };
            Controls.Add(progressBar);

            statusLabel = new Label
            {
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Bottom,
                Visible = false
            };
            Controls.Add(statusLabel);

            // Only file drops get the Copy effect; anything else keeps the default effect, which
            // refuses the drop.
            DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
            };

            // The handler is async so that Excel's work runs on a pool thread while the window
            // stays responsive.
            DragDrop += async (s, e) =>
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length == 0) return;
                // Only the first file of a multi-file drop is processed.
                var inputFile = files[0];
                // Turning off drops stops a second run from starting while one is in progress; the
                // finally block turns them back on.
                AllowDrop = false;
                // The instruction label moves to the top to leave room for the progress bar and
                // status label docked below it.
                instructionLabel.Dock = DockStyle.Top;
                instructionLabel.Height = 50;
                progressBar.Visible = true;
                statusLabel.Visible = true;
                statusLabel.Text = "Starting...";
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // The callback runs on the background thread, so every control access is
                        // marshalled with Invoke.
                        Processor.ProcessFile(inputFile, (step, total, labelText) =>
                        {
                            Invoke(new MethodInvoker(() =>
                            {
                                // Maximum is set before Value because Value must lie within the
                                // range; for step 5 of 8 after a previous maximum of 3, setting
                                // Value first would throw.
                                progressBar.Maximum = total;
                                progressBar.Value = step;
                                statusLabel.Text = labelText;
                                progressBar.Refresh(); // Force repaint now
                            }));
                        });

                        // Invoke is synchronous and the message box is modal, so the finally
                        // block, and the reset of the layout, waits until the user closes the box.
                        Invoke(new MethodInvoker(() => {
                            MessageBox.Show("File processed successfully.");
                        }));
                    }
                    catch (Exception ex)
                    {
                        Invoke(new MethodInvoker(() => {
                            // Only the exception message is shown, with no type or stack trace.
                            MessageBox.Show("Error: " + ex.Message);
                        }));
                    }
                    finally
                    {
                        // The layout and drop target are restored after both success and failure.
                        Invoke(new MethodInvoker(() =>
                        {
                            progressBar.Visible = false;
                            statusLabel.Visible = false;
                            instructionLabel.Dock = DockStyle.Fill;
                            AllowDrop = true;
                        }));
                    }
                });
            };
        }
    }

    public static class Processor
    {
        /// <summary>
        /// updateStatus is passed through to the action executor unchanged and may be null.
        /// </summary>
        public static void ProcessFile(string filePath, Action<int, int, string> updateStatus = null)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Input file not found.");

            // The check compares only the end of the path, ignoring case, so "Pay.XLSX" is
            // accepted; CSV input is also saved as a workbook.
            if (!filePath.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) && !filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) && !filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Unsupported file type.");

            // The config is loaded before Excel starts, so a config error never starts an Excel
            // process.
            var config = ConfigManager.LoadOrCreateDefault();
            Excel.Application excelApp = null;
            Excel.Workbook workbook = null;
            try
            {
                excelApp = new Excel.Application();
                if (excelApp == null) throw new Exception("Excel is not installed.");
                workbook = excelApp.Workbooks.Open(filePath);
				// Excel collections are 1-based, so Sheets[1] is the first worksheet; later sheets
				// are not passed on.
				ActionExecutor.ExecuteActions(((Excel._Worksheet)workbook.Sheets[1]).UsedRange, config, updateStatus);
				string outputDir = config.OutputFolder == "same" ? Path.GetDirectoryName(filePath) : config.OutputFolder;
				// A blank template falls back to the same default as the property initializer.
				string template = string.IsNullOrWhiteSpace(config.OutputFileName) ? "{filename}_modified.xlsx" : config.OutputFileName;
				string dynamicFileName = template.Replace("{filename}", Path.GetFileNameWithoutExtension(filePath));
				// With the default template and input "Pay.xls", the name first becomes
				// "Pay_final_{yyyy-MM-dd}.xlsx", then the non-greedy match replaces the brace
				// group with today's date; unknown characters are copied literally by custom
				// formats, so only text DateTime rejects is left with its braces.
				dynamicFileName = System.Text.RegularExpressions.Regex.Replace(dynamicFileName, @"{(.*?)}", match =>
				{
					try
					{
						return DateTime.Now.ToString(match.Groups[1].Value);
					}
					catch { return match.Value; } // leave as-is if format is invalid
				});

				string path = Path.Combine(outputDir, dynamicFileName);

				// If "Pay.xlsx" and "Pay (1).xlsx" already exist, the counter stops at 2 and the
				// file is saved as "Pay (2).xlsx".
				if (File.Exists(path) && config.OverwriteBehavior?.ToLower() == "increment")
				{
					string fileName = Path.GetFileNameWithoutExtension(path);
					string ext = Path.GetExtension(path);
					string dir = Path.GetDirectoryName(path);
					int counter = 1;
					while (File.Exists(Path.Combine(dir, $"{fileName} ({counter}){ext}"))) counter++;
					path = Path.Combine(dir, $"{fileName} ({counter}){ext}");
				}

				// xlOpenXMLWorkbook writes the .xlsx format whatever extension the template gives.
				workbook.SaveAs(path, Excel.XlFileFormat.xlOpenXMLWorkbook);
            }
            finally
            {
                // Close(false) skips a save prompt, since the save has already happened; Quit and
                // the COM releases let the Excel process exit even when an action threw.
                workbook?.Close(false);
                excelApp?.Quit();
                if (workbook != null && Marshal.IsComObject(workbook)) Marshal.ReleaseComObject(workbook);
                if (excelApp != null && Marshal.IsComObject(excelApp)) Marshal.ReleaseComObject(excelApp);
            }
        }
    }
}
