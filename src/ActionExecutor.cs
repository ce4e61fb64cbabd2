/*
 * Applies a configured sequence of actions to a worksheet range through Excel interop. The actions
 * can rename, insert, fill, format, sum, remove and reorder columns, write group subtotals and a
 * report total, and sort rows. ExecuteActions first reads the header row into a map from header
 * text to 1-based column index, then walks config.Actions in order, dispatching each entry on its
 * "action" string. That map is the state every action shares: actions that shift columns either
 * adjust it or rebuild it from the header row, so later actions see current positions.
 * ResolveMatchingHeaders expands wildcard header specs for formatting and removal, and
 * ParseExcelColor turns color settings into the integers assigned to row interiors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ReportProcessor
{
    /// <summary>
    /// Holds no instance state; the only static field is the read-only color table, so nothing
    /// carries over between calls.
    /// </summary>
    public static class ActionExecutor
    {
        /// <summary>
        /// Color names looked up case-insensitively by ParseExcelColor; a matched value is returned
        /// as stored, without the byte reordering applied to hex and RGB input.
        /// </summary>
        private static readonly Dictionary<string, int> NamedColors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "White", 0xFFFFFF }, { "Black", 0x000000 }, { "Red", 0x0000FF },
            { "Green", 0x00FF00 }, { "Blue", 0xFF0000 }, { "Yellow", 0x00FFFF },
            { "Orange", 0x00A5FF }, { "Purple", 0x800080 }, { "Gray", 0x808080 },
            { "LightGray", 0xD3D3D3 }, { "LightYellow", 0xCCFFFF }, { "LightGreen", 0x80FF80 },
            { "LightBlue", 0xF9F2CC }, { "LightSalmon", 0x7AA0FF }, { "DarkRed", 0x00008B },
            { "DarkGreen", 0x006400 }, { "DarkBlue", 0x8B0000 }, { "Gold", 0x00D7FF },
            { "SkyBlue", 0xEBCE87 }, { "Tan", 0x8CB4D2 }
        };

        /// <summary>
        /// Expands a header spec, either one string or a JSON array of strings, into header names.
        /// Asterisks at both ends mean "contains", a trailing one means "starts with" and a leading
        /// one means "ends with", all compared case-insensitively against the map keys. A spec
        /// without asterisks is passed through unchanged even when no such header exists, so
        /// callers check the map again. Any other object type yields an empty list.
        /// </summary>
        private static List<string> ResolveMatchingHeaders(object headerSpec, Dictionary<string, int> colMap)
        {
            var matches = new List<string>();
            if (headerSpec is string singleSpec)
            {
                singleSpec = singleSpec.Trim();
                // The both-ends test comes first so "*Tax*" is treated as contains rather than as
                // a prefix; a lone "*" trims to an empty string, which IndexOf finds at position 0
                // in every header, so it matches them all.
                if (singleSpec.EndsWith("*") && singleSpec.StartsWith("*"))
                {
                    string sub = singleSpec.Trim('*').Trim();
                    foreach (var header in colMap.Keys) if (header.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0) matches.Add(header);
                }
                else if (singleSpec.EndsWith("*"))
                {
                    string prefix = singleSpec.TrimEnd('*').Trim();
                    foreach (var header in colMap.Keys) if (header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) matches.Add(header);
                }
                else if (singleSpec.StartsWith("*"))
                {
                    string suffix = singleSpec.TrimStart('*').Trim();
                    foreach (var header in colMap.Keys) if (header.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) matches.Add(header);
                }
                else matches.Add(singleSpec);
            }
            else if (headerSpec is JArray arrSpec)
            {
                // Array entries follow the same rules, but each header is added at most once. For
                // example, "Net*" and "*Sales" list "Net Sales" only once; the order follows the
                // spec order, then the order the map enumerates.
                foreach (var token in arrSpec)
                {
                    string spec = Convert.ToString(token)?.Trim();
                    if (spec.EndsWith("*") && spec.StartsWith("*"))
                    {
                        string sub = spec.Trim('*').Trim();
                        foreach (var header in colMap.Keys) if (header.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0 && !matches.Contains(header)) matches.Add(header);
                        continue;
                    }
                    if (spec.EndsWith("*"))
                    {
                        string prefix = spec.TrimEnd('*').Trim();
                        foreach (var header in colMap.Keys) if (header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !matches.Contains(header)) matches.Add(header);
                        continue;
                    }
                    if (spec.StartsWith("*"))
                    {
                        string suffix = spec.TrimStart('*').Trim();
                        foreach (var header in colMap.Keys) if (header.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && !matches.Contains(header)) matches.Add(header);
                        continue;
                    }
                    if (!matches.Contains(spec)) matches.Add(spec);
                }
            }
            return matches;
        }

        /// <summary>
        /// Converts a color setting into an integer for Interior.Color, returning -1 when nothing
        /// matches. Names come from NamedColors, "#RRGGBB" strings and three-element [r, g, b]
        /// arrays are packed with blue in the high byte and red in the low byte, and any other
        /// value is parsed as a plain integer and used unchanged.
        /// </summary>
        private static int ParseExcelColor(object value)
        {
            if (value == null) return -1;
            if (value is string s)
            {
                s = s.Trim();
                if (NamedColors.TryGetValue(s, out int mapped)) return mapped;
                // Only the seven-character form with a hash is read here; a short form or a string
                // without the hash falls through to the integer parse, where digits-only text such
                // as "255" is taken as a raw value.
                if (s.StartsWith("#") && s.Length == 7)
                {
                    int r = Convert.ToInt32(s.Substring(1, 2), 16);
                    int g = Convert.ToInt32(s.Substring(3, 2), 16);
                    int b = Convert.ToInt32(s.Substring(5, 2), 16);
                    // Worked example: "#112233" gives r = 0x11, g = 0x22, b = 0x33, packed as
                    // 0x332211.
                    return (b << 16) | (g << 8) | r;
                }
            }
            // Array input such as [255, 0, 0] gives r = 0xFF and packs to 0x0000FF, red in the low
            // byte.
            if (value is JArray arr && arr.Count == 3)
            {
                int r = Convert.ToInt32(arr[0]);
                int g = Convert.ToInt32(arr[1]);
                int b = Convert.ToInt32(arr[2]);
                return (b << 16) | (g << 8) | r;
            }
            // A number, or a string that matched neither a name nor the hex form, reaches this
            // parse; text that is not an integer returns -1.
            if (int.TryParse(Convert.ToString(value), out int intColor)) return intColor;
            return -1;
        }

        /// <summary>
        /// Runs every entry of config.Actions against the range in list order, reporting progress
        /// through the optional callback as (current, total, message). Cell indices are relative to
        /// the range: config.HeaderRow names the header row inside it, and data rows run from the
        /// next row to the range's last row.
        /// </summary>
        public static void ExecuteActions(Excel.Range range, ProcessorConfig config, Action<int, int, string> updateStatus = null)
        {
            int headerRow = config.HeaderRow;
            var colMap = new Dictionary<string, int>();

            // Builds the header map from trimmed header text to 1-based column position. Blank
            // headers are skipped, and for duplicate text the leftmost column wins. Keys compare
            // case-sensitively, unlike the wildcard matching.
            for (int c = 1; c <= range.Columns.Count; c++)
            {
                string cellVal = Convert.ToString((range.Cells[headerRow, c] as Excel.Range)?.Value2)?.Trim();
                if (!string.IsNullOrEmpty(cellVal) && !colMap.ContainsKey(cellVal)) colMap[cellVal] = c;
            }

            // Counts each entry that has an "action" key, including ones skipped for a leading
            // underscore, so the reported position can jump. The total passed is the full list
            // count, entries without "action" included.
            int actionCount = 0;
            foreach (var actionObj in config.Actions)
            {
                if (!actionObj.ContainsKey("action")) continue;
                actionCount++;
                string action = Convert.ToString(actionObj["action"]);
                // An action name starting with an underscore is skipped entirely, with no status
                // update.
                if (action.StartsWith("_")) continue;
                updateStatus?.Invoke(actionCount, config.Actions.Count, $"Executing: {action}");

                switch (action)
                {
                    // Only the header cell and the map key change. If the new name already names
                    // another column, that map entry now points at the renamed column instead.
                    case "renameColumn":
                        if (!actionObj.ContainsKey("from") || !actionObj.ContainsKey("to")) break;
                        string from = Convert.ToString(actionObj["from"]);
                        string to = Convert.ToString(actionObj["to"]);
                        if (!colMap.ContainsKey(from)) break;
                        int rcIdx = colMap[from];
                        range.Cells[headerRow, rcIdx].Value2 = to;
                        colMap.Remove(from);
                        colMap[to] = rcIdx;
                        break;

                    case "insertColumn":
                        if (!actionObj.ContainsKey("afterColumnHeader") || !actionObj.ContainsKey("newHeader")) break;
                        string afterCol = Convert.ToString(actionObj["afterColumnHeader"]);
                        string newHeader = Convert.ToString(actionObj["newHeader"]);
                        if (!colMap.ContainsKey(afterCol)) break;
                        // The new column goes directly right of the anchor. With the anchor at
                        // column 3, a column is inserted at 4 and everything from 4 rightward
                        // shifts by one, so a header previously at 4 is remapped to 5.
                        int insertIdx = colMap[afterCol] + 1;
                        ((Excel.Range)range.Cells[1, insertIdx]).EntireColumn.Insert(Excel.XlInsertShiftDirection.xlShiftToRight, Type.Missing);
                        range.Cells[headerRow, insertIdx].Value2 = newHeader;
                        // The map is shifted rather than reread from the sheet, since only
                        // positions at or past the insertion point move.
                        var newColMap = new Dictionary<string, int>();
                        foreach (var kvp in colMap) newColMap[kvp.Key] = kvp.Value >= insertIdx ? kvp.Value + 1 : kvp.Value;
                        newColMap[newHeader] = insertIdx;
                        colMap = newColMap;
                        break;

                    case "populateColumn":
                        if (!actionObj.ContainsKey("targetHeader") || !actionObj.ContainsKey("formula")) break;
                        string targetHeader = Convert.ToString(actionObj["targetHeader"]);
                        string formulaTemplate = Convert.ToString(actionObj["formula"]);
                        if (!colMap.ContainsKey(targetHeader)) break;
                        int targetColIdx = colMap[targetHeader];
                        int startRow = headerRow + 1;
                        int lastRow = range.Rows.Count;
                        // Headers are substituted longest first so that a short header contained
                        // in a longer one, such as "Net" inside "Net Sales", does not break the
                        // longer name before it is replaced.
                        var headersLongestFirst = colMap.OrderByDescending(entry => entry.Key.Length).ToList();
                        for (int r = startRow; r <= lastRow; r++)
                        {
                            // Each row starts from the template, and every header text in it is
                            // replaced by that row's cell value, with an empty cell becoming 0.
                            // For example, with template "Qty * Price", Qty = 3 and Price = 2.5,
                            // the text becomes "3 * 2.5" and Compute returns 7.5.
                            string dynamicFormula = formulaTemplate;
                            foreach (var kvp in headersLongestFirst)
                            {
                                string replacement = Convert.ToString((range.Cells[r, kvp.Value] as Excel.Range)?.Value2 ?? 0);
                                dynamicFormula = dynamicFormula.Replace(kvp.Key, replacement);
                            }
                            try
                            {
                                // DataTable.Compute evaluates the substituted text as a
                                // data-column expression. Any failure, such as a text value that
                                // makes the expression unparsable, writes "#ERR" into that row's
                                // target cell, and the loop carries on with the next row.
                                var resultVal = new System.Data.DataTable().Compute(dynamicFormula, "");
                                range.Cells[r, targetColIdx].Value2 = resultVal;
                            }
                            catch
                            {
                                range.Cells[r, targetColIdx].Value2 = "#ERR";
                            }
                        }
                        break;

                    case "formatColumn":
                        if (!actionObj.ContainsKey("columnHeader") || !actionObj.ContainsKey("numberFormat")) break;
                        // Each resolved name is checked against the map because literal specs pass
                        // through unresolved. The format is applied to the whole column of the
                        // range, header cell included.
                        var matchesList = ResolveMatchingHeaders(actionObj["columnHeader"], colMap);
                        string nfVal = Convert.ToString(actionObj["numberFormat"]);
                        foreach (var matchStr in matchesList)
                        {
                            if (colMap.ContainsKey(matchStr))
                            {
                                int fcIdx = colMap[matchStr];
                                ((Excel.Range)range.Columns[fcIdx]).NumberFormat = nfVal;
                            }
                        }
                        break;

                    case "sumColumns":
                        if (!actionObj.ContainsKey("sourceHeaders") || !actionObj.ContainsKey("targetHeader")) break;
                        string tHeader = Convert.ToString(actionObj["targetHeader"]);
                        // sourceHeaders must be a JSON array. Unknown source headers are ignored
                        // and non-numeric or empty cells add nothing, so a row with no numbers
                        // still gets 0 written to the target.
                        var sourcesArr = actionObj["sourceHeaders"] as JArray;
                        if (sourcesArr == null || !colMap.ContainsKey(tHeader)) break;
                        int tcIdx = colMap[tHeader];
                        int startR = headerRow + 1;
                        int endR = range.Rows.Count;
                        for (int r = startR; r <= endR; r++)
                        {
                            double sum = 0;
                            foreach (var tok in sourcesArr)
                            {
                                string sHeader = Convert.ToString(tok);
                                if (colMap.ContainsKey(sHeader))
                                {
                                    object sVal = (range.Cells[r, colMap[sHeader]] as Excel.Range)?.Value2;
                                    if (double.TryParse(Convert.ToString(sVal), out double sNum)) sum += sNum;
                                }
                            }
                            range.Cells[r, tcIdx].Value2 = sum;
                        }
                        break;

                    case "removeColumn":
                        if (!actionObj.ContainsKey("columnHeader")) break;
                        // Patterns are resolved once against the map as it stands before any
                        // deletion. After each delete the map is rebuilt from the header row,
                        // since every column right of the deleted one moves left, and later names
                        // in the list are looked up in the rebuilt map.
                        var toRemove = ResolveMatchingHeaders(actionObj["columnHeader"], colMap);
                        foreach (var col in toRemove)
                        {
                            if (colMap.ContainsKey(col))
                            {
                                int dcIdx = colMap[col];
                                ((Excel.Range)range.Cells[1, dcIdx]).EntireColumn.Delete(Type.Missing);
                                colMap.Clear();
                                for (int c = 1; c <= range.Columns.Count; c++)
                                {
                                    string cellValue = Convert.ToString((range.Cells[headerRow, c] as Excel.Range)?.Value2)?.Trim();
                                    if (!string.IsNullOrEmpty(cellValue) && !colMap.ContainsKey(cellValue)) colMap[cellValue] = c;
                                }
                            }
                        }
                        break;

                    // Listed headers are moved one by one into positions 1, 2, 3 and so on by
                    // cutting the column and inserting it at the target slot, and the map is
                    // reread after each move. A name not in the map still consumes its position,
                    // so the next listed column lands one slot further right.
                    case "reorderColumns":
                        if (!actionObj.ContainsKey("columnOrder")) break;
                        var orderArr = actionObj["columnOrder"] as JArray;
                        if (orderArr == null) break;
                        int targetPos = 1;
                        // Merged cells in the range are split before any column moves.
                        range.UnMerge();
                        foreach (var col in orderArr)
                        {
                            string colName = Convert.ToString(col);
                            if (colMap.ContainsKey(colName))
                            {
                                int sourcePos = colMap[colName];
                                if (sourcePos != targetPos)
                                {
                                    var sourceCol = (Excel.Range)range.Columns[sourcePos];
                                    var targetCol = (Excel.Range)range.Columns[targetPos];
                                    sourceCol.Cut(Type.Missing);
                                    targetCol.Insert(Excel.XlInsertShiftDirection.xlShiftToRight, Type.Missing);
                                    colMap.Clear();
                                    for (int c = 1; c <= range.Columns.Count; c++)
                                    {
                                        string cellValue = Convert.ToString((range.Cells[headerRow, c] as Excel.Range)?.Value2)?.Trim();
                                        if (!string.IsNullOrEmpty(cellValue) && !colMap.ContainsKey(cellValue)) colMap[cellValue] = c;
                                    }
                                }
                            }
                            targetPos++;
                        }
                        break;

                    // Walks column A below the header. A non-empty value that is not a matching
                    // total starts a group and gets the group color. A value ending in "Total"
                    // that starts with the open group's label closes the group, gets the subtotal
                    // color and receives per-column sums. In that total row, every mapped column
                    // not listed in excludeHeaders is overwritten with its sum, text columns with
                    // 0.
                    case "updateSubtotals":
                        // Exclusions compare case-insensitively, although the map keys they are
                        // tested against are case-sensitive.
                        var excludeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (actionObj.ContainsKey("excludeHeaders"))
                        {
                            var arrEx = actionObj["excludeHeaders"] as JArray;
                            if (arrEx != null)
                            {
                                foreach (var tok in arrEx)
                                {
                                    string excludeHeader = Convert.ToString(tok);
                                    if (!string.IsNullOrWhiteSpace(excludeHeader)) excludeSet.Add(excludeHeader);
                                }
                            }
                        }
                        string prevGroupLabel = null;
                        int prevDataStartRow = -1;
                        int prevDataEndRow = -1;
                        var subtotalRows = new List<int>();

                        // Each color key is optional; a supplied value that ParseExcelColor cannot
                        // read yields -1 rather than the default.
                        int grpColor = actionObj.ContainsKey("groupHeaderColor") ? ParseExcelColor(actionObj["groupHeaderColor"]) : NamedColors["LightYellow"];
                        int subColor = actionObj.ContainsKey("groupTotalColor") ? ParseExcelColor(actionObj["groupTotalColor"]) : 0xF0B000;
                        int rptColor = actionObj.ContainsKey("reportTotalColor") ? ParseExcelColor(actionObj["reportTotalColor"]) : 0xD9D9D9;

                        for (int r = headerRow + 1; r <= range.Rows.Count; r++)
                        {
                            string colAVal = Convert.ToString((range.Cells[r, 1] as Excel.Range)?.Value2)?.Trim();

                            if (!string.IsNullOrEmpty(colAVal))
                            {
                                // The label match is a case-sensitive prefix test, while the
                                // "Total" suffix is case-insensitive. For example, label "North"
                                // is closed by "North Total" or "North total", but not by "north
                                // Total".
                                if (colAVal.EndsWith("Total", StringComparison.OrdinalIgnoreCase) && prevGroupLabel != null && colAVal.StartsWith(prevGroupLabel))
                                {
                                    prevDataEndRow = r - 1;
                                    subtotalRows.Add(r);
                                    ((Excel.Range)range.Rows[r]).Interior.Color = subColor;

                                    foreach (var kvp in colMap)
                                    {
                                        string sumHeader = kvp.Key;
                                        int colIndex = kvp.Value;
                                        if (excludeSet.Contains(sumHeader)) continue;
                                        double subtotalValue = 0;
                                        // The summed rows run from the label row itself through
                                        // the row above the total. For a label on row 5 and a
                                        // total on row 9, rows 5 to 8 are added.
                                        for (int writeR = prevDataStartRow; writeR <= prevDataEndRow; writeR++)
                                        {
                                            object sVal = (range.Cells[writeR, colIndex] as Excel.Range)?.Value2;
                                            if (double.TryParse(Convert.ToString(sVal), out double sNum)) subtotalValue += sNum;
                                        }
                                        range.Cells[r, colIndex].Value2 = subtotalValue;
                                    }
                                    // Clearing the label means a further total row before a new
                                    // label takes the else branch and is treated as a new group
                                    // label.
                                    prevGroupLabel = null;
                                }
                                else
                                {
                                    // Any other non-empty column A value, including one inside a
                                    // group that is still open, restarts the group from this row.
                                    prevGroupLabel = colAVal;
                                    prevDataStartRow = r;
                                    ((Excel.Range)range.Rows[r]).Interior.Color = grpColor;
                                }
                            }
                        }

                        // The report total is written only when the range's last row has a column
                        // A value ending in "Total". It adds up the recorded subtotal rows, not
                        // the data rows, so rows outside any closed group are not counted.
                        int lastReportRow = range.Rows.Count;
                        string lastColAVal = Convert.ToString((range.Cells[lastReportRow, 1] as Excel.Range)?.Value2)?.Trim();
                        if (string.IsNullOrEmpty(lastColAVal) || !lastColAVal.EndsWith("Total", StringComparison.OrdinalIgnoreCase)) break;

                        ((Excel.Range)range.Rows[lastReportRow]).Interior.Color = rptColor;
                        foreach (var kvp in colMap)
                        {
                            string totalHeader = kvp.Key;
                            int totalColIndex = kvp.Value;
                            if (excludeSet.Contains(totalHeader)) continue;
                            double grandTotal = 0;
                            foreach (int subRow in subtotalRows)
                            {
                                object gVal = (range.Cells[subRow, totalColIndex] as Excel.Range)?.Value2;
                                if (double.TryParse(Convert.ToString(gVal), out double gNum)) grandTotal += gNum;
                            }
                            range.Cells[lastReportRow, totalColIndex].Value2 = grandTotal;
                        }
                        break;

                    // Sort keys come from sortBy, each paired with the matching sortDirections
                    // entry lowercased. Missing directions default to "asc", and any value other
                    // than "desc" sorts ascending. Keys whose header is not mapped are dropped,
                    // and with none left the action does nothing.
                    case "sortRows":
                        if (!actionObj.ContainsKey("sortBy")) break;
                        var sortByArr = actionObj["sortBy"] as JArray;
                        if (sortByArr == null) break;
                        var sortDirArr = actionObj.ContainsKey("sortDirections") ? actionObj["sortDirections"] as JArray : null;
                        var activeSortFields = new List<(string, string)>();
                        for (int s = 0; s < sortByArr.Count; s++)
                        {
                            string col = Convert.ToString(sortByArr[s]);
                            string dir = (sortDirArr != null && s < sortDirArr.Count) ? Convert.ToString(sortDirArr[s]).ToLower() : "asc";
                            if (colMap.ContainsKey(col)) activeSortFields.Add((col, dir));
                        }
                        if (activeSortFields.Count == 0) break;

                        // Sort windows are the data rows between a group label and its total,
                        // excluding both, so labels and totals stay in place. Column A values
                        // inside an open group that are not its total are ignored here, unlike in
                        // updateSubtotals.
                        var sortWindows = new List<(int, int)>();
                        string currentGroup = null;
                        int groupStart = headerRow + 1;
                        bool hasGroup = false;
                        for (int r = headerRow + 1; r <= range.Rows.Count; r++)
                        {
                            string val = Convert.ToString((range.Cells[r, 1] as Excel.Range)?.Value2)?.Trim();
                            if (!string.IsNullOrEmpty(val))
                            {
                                if (currentGroup == null)
                                {
                                    currentGroup = val;
                                    groupStart = r + 1;
                                }
                                else
                                {
                                    if (val.StartsWith(currentGroup) && val.EndsWith("Total", StringComparison.OrdinalIgnoreCase))
                                    {
                                        sortWindows.Add((groupStart, r - 1));
                                        currentGroup = null;
                                        hasGroup = true;
                                    }
                                }
                            }
                        }

                        // With no closed group, the whole data area becomes one window, leaving
                        // out a last row whose column A value ends in "Total".
                        if (!hasGroup)
                        {
                            int checkLast = range.Rows.Count;
                            string lastVal = Convert.ToString((range.Cells[checkLast, 1] as Excel.Range)?.Value2)?.Trim();
                            if (!string.IsNullOrEmpty(lastVal) && lastVal.EndsWith("Total", StringComparison.OrdinalIgnoreCase)) checkLast--;
                            sortWindows.Add((headerRow + 1, checkLast));
                        }

                        foreach (var window in sortWindows)
                        {
                            int windowStart = window.Item1;
                            int windowEnd = window.Item2;
                            // Each window is copied into memory as Value2 values, sorted, and
                            // written back row by row, so any formulas in those rows are replaced
                            // by their current values.
                            var windowRows = new List<object[]>();
                            for (int r = windowStart; r <= windowEnd; r++)
                            {
                                var rowVals = new object[range.Columns.Count];
                                for (int c = 1; c <= range.Columns.Count; c++)
                                    rowVals[c - 1] = (range.Cells[r, c] as Excel.Range)?.Value2;
                                windowRows.Add(rowVals);
                            }
                            // Keys are tried in order until one differs. Two doubles compare
                            // numerically; anything else compares as case-insensitive text, so a
                            // number against text, or a blank against a number, compares as
                            // strings. List.Sort is not stable, so rows equal on every key may
                            // change order.
                            windowRows.Sort((a, b) =>
                            {
                                foreach (var field in activeSortFields)
                                {
                                    string columnHeader = field.Item1;
                                    string dir = field.Item2;
                                    // Map positions are 1-based, while the row arrays are 0-based.
                                    int idx = colMap[columnHeader] - 1;
                                    string valA = a[idx]?.ToString() ?? "";
                                    string valB = b[idx]?.ToString() ?? "";
                                    int compare = a[idx] is double numA && b[idx] is double numB ? numA.CompareTo(numB) : string.Compare(valA, valB, StringComparison.OrdinalIgnoreCase);
                                    if (compare != 0) return dir == "desc" ? -compare : compare;
                                }
                                return 0;
                            });
                            for (int i = 0; i < windowRows.Count; i++)
                                for (int c = 1; c <= range.Columns.Count; c++)
                                    range.Cells[windowStart + i, c].Value2 = windowRows[i][c - 1];
                        }
                        break;

                    default:
                        // Unrecognized action names are written to the console, and the run
                        // continues with the next action.
                        Console.WriteLine($"Unknown action type: {action}");
                        break;
                }
            }
        }
    }
}
