using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl
{
    /// <summary>
    /// A DataObject object.
    /// </summary>
    public class DataObject
    {
        #region Fields

        /// <summary>
        /// Cached tri-state. Null means not yet computed. It is reset whenever TableHelper.Products
        /// is missing, so it is recomputed once that exists.
        /// </summary>
        private bool? _SameStructureAsProductTable = null;
        private bool? _IsProductModTable = null;
        public bool IsNewSource = false; //Only relevant for MySQLDataObjects
        public string LastException = null;
        public int Exceptions = 0;
        private readonly List<CSVRepairSummary> CSVRepairSummaries = new();
        private List<int> CSVLineNumbers = null;

        #endregion

        #region Properties

        /// <summary>
        /// A DataTable version of this DataObject.
        /// </summary>
        public DataTable Table { get; set; } //The DataTable version of this CSV file

        /// <summary>
        /// A simplified object to use with CSV elements.
        /// </summary>
        public CsvInfo CSVInfo { get; set; }

        public bool SameStructureAsProductTable
        {
            get
            {
                if (TableHelper.Products != null)
                {
                    if (_SameStructureAsProductTable == null)
                    {
                        _SameStructureAsProductTable = CompareStructure();
                    }
                    return (bool)_SameStructureAsProductTable;
                } //Else: something went wrong!
                _SameStructureAsProductTable = null;
                return false;
            }
        }
        public bool IsProductModTable
        {
            get
            {
                if (!SameStructureAsProductTable)
                {
                    _IsProductModTable = null;
                    return false;
                }
                if (_IsProductModTable == null)
                {
                    _IsProductModTable = HasModColumn();
                }
                return (bool)_IsProductModTable;
            }
        }

        public int RepairedRows { get; private set; }
        public IReadOnlyList<CSVRepairSummary> RepairSummaries => CSVRepairSummaries;

        private void RecordRepair(int lineNumber, string description)
        {
            // One summary for each distinct description. Line numbers accumulate in order of first
            // occurrence.
            var summary = CSVRepairSummaries.FirstOrDefault(item => item.Description == description);
            if (summary == null)
            {
                summary = new CSVRepairSummary(description);
                CSVRepairSummaries.Add(summary);
            }
            summary.AddLine(lineNumber);
        }

        private void LogRepairSummaries(bool validated)
        {
            foreach (var summary in CSVRepairSummaries)
            {
                // The prefix is built for each summary, so every logged line repeats the row count
                // or the rejection notice.
                var prefix = validated ? $"CSV validated: {Table.Rows.Count} product{(Table.Rows.Count == 1 ? "" : "s")}." : "CSV rejected; no repairs applied.";
                var lines = string.Join(", ", summary.LineNumbers);
                // Only the first 40 line numbers are kept. The remainder is reported as a count.
                var remaining = summary.RowCount - summary.LineNumbers.Count;
                var suffix = remaining > 0 ? $" (and {remaining} more)" : "";
                EslController.LogException($"{prefix} {summary.Description}. Rows: {summary.RowCount}. Lines: {lines}{suffix}.");
            }
        }

        #endregion

        #region Constructors

        public DataObject(string? tableName = null, DatabaseSettings settings = null)
        {
            if (tableName != null)
            {
                try
                {
                    // Only the first 10 rows are loaded. Failures are swallowed and leave Table
                    // null. A null settings argument with a table name also ends up here.
                    Table = DatabaseHelper.GetSqlTable(tableName, "*", null, 10, settings.DataConnection);
                }
                catch
                {
                }
            }
        }

        public DataObject(string fileName, string tableName, char delimiter, string[] primaryKey, string[] displayHeaders = null, string[] parsedHeaders = null, bool requireHeader = false, bool strictValidation = false, string requiredIdColumn = null)
        {
            CSVInfo = new CsvInfo()
            {
                FileName = fileName,
                Delimiter = delimiter
            };
            if (File.Exists(CSVInfo.FileName))
            {
                // Physical line numbers are tracked only in strict mode, where errors and repair
                // reports cite them.
                ReadLines(trackLineNumbers: strictValidation);
                DetectMaxColumnWidth();
                FindFirstDataRow();
                if (requireHeader)
                {
                    // An explicitly configured import requires an exact, validated header.
                    CSVInfo.FirstDataRow = 0;
                }
                try
                {
                    MakeTable(tableName, true, primaryKey, displayHeaders, parsedHeaders, false, requireHeader,
                        strictValidation, requiredIdColumn);
                }
                catch (FormatException)
                {
                    // Rejection still logs the repairs gathered so far, under a "no repairs
                    // applied" prefix, because the table is discarded.
                    if (strictValidation)
                    {
                        LogRepairSummaries(false);
                    }
                    throw;
                }
                if (strictValidation)
                {
                    LogRepairSummaries(true);
                }
            }
        }
        public DataObject(string fileName, string tableName, int maxRows = 0, bool parseFirstDataRowAsHeader = false)
        {
            CSVInfo = new CsvInfo()
            {
                FileName = fileName
            };
            if (File.Exists(CSVInfo.FileName))
            {
                // maxRows limits the number of kept non-blank lines, not the number of physical
                // lines read.
                ReadLines(maxRows: maxRows); //Reads the entire file or the first maxRows rows
                ParseCSV(); //Parses the CSV (Identifies the delimiter)
                DetectMaxColumnWidth(); //Identifies the number of columns in the CSV
                FindFirstDataRow(); //Identifies where the first data row is
                MakeTable(tableName, false, null, null, null, parseFirstDataRowAsHeader);
                try
                {
                    if (SameStructureAsProductTable)
                    {
                        Table.PrimaryKey = Table.Columns.Cast<DataColumn>().Where(p => TableHelper.Products.PrimaryKey.Select(m => m.ColumnName).Contains(p.ColumnName)).ToArray();
                    }
                }
                catch
                {
                    //don't break on this exception
                }
                finally
                {
                    // Runs even when assigning the product key threw. A table with no key gets the
                    // first column whose values are all distinct, if that column can be a key.
                    if (Table.PrimaryKey == null || Table.PrimaryKey.Length == 0)
                    {
                        try
                        {
                            GuessPrimaryKeyColumn();
                        }
                        catch
                        {
                            //don't break on this exception
                        }
                    }
                }
            }
        }

        #endregion

        #region Methods
        private int GetCSVLineNumber(int index)
        {
            // A fully blank line is skipped. A line containing only delimiters is still a (empty) anonymous row, so it retains its original number.
            return CSVLineNumbers == null ? index + 1 : CSVLineNumbers[index];
        }

        /// <summary>
        /// Reads the lines of the csv file into memory as separate strings (CSVInfo.Lines)
        /// </summary>
        /// <param name="maxRows">How many lines to read top to bottom, 0 for all</param>
        private void ReadLines(int maxRows = 0, bool trackLineNumbers = false)
        {
            //So we can create a DataTable out of individual lines
            var encoding = DatabaseHelper.DetectEncoding(CSVInfo.FileName, maxRows);
            CSVInfo.Lines = new List<string>();
            CSVLineNumbers = trackLineNumbers ? new List<int>() : null;

            int rowCounter = 0;
            using (var reader = new StreamReader(CSVInfo.FileName, encoding))
            {
                while (!reader.EndOfStream &&
                       (maxRows == 0 || CSVInfo.Lines.Count < maxRows))
                {
                    var row = reader.ReadLine();
                    rowCounter++;
                    // Empty lines are dropped, but lines of only whitespace or delimiters are
                    // kept. CSVLineNumbers stays aligned with Lines by index.
                    if (!string.IsNullOrEmpty(row))
                    {
                        CSVInfo.Lines.Add(row);
                        CSVLineNumbers?.Add(rowCounter);
                    }
                }
            }
        }

        /// <summary>
        /// Analyze the last 10 rows of the file to identify the type of delimiter used within the file
        /// </summary>
        private void ParseCSV()
        {
            //Check for commas semicolons and TABs first
            char[] supportedDelimiters = [',', ';', '\t', '|', ':', '^'];
            // Trailing rows are less likely to be header or comment lines.
            List<string> lastRows = CSVInfo.Lines.Skip(Math.Max(0, CSVInfo.Lines.Count - 10)).ToList();
            var delimiterTable = new Dictionary<char, Tuple<int, bool>>();
            foreach (var delimiter in supportedDelimiters)
            {
                int Splits = -1;
                bool isSame = true;
                // Splits on the delimiter only when an even number of quotes follows, that is,
                // outside a quoted section. The delimiter is escaped with a backslash because |
                // and ^ are regex metacharacters.
                Regex Split = new Regex("\\" + delimiter + "(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
                foreach (var row in lastRows)
                {
                    if (!string.IsNullOrEmpty(row))
                    {
                        // Lines starting with # are treated as comments. They are still used when
                        // only one line is sampled, so a one-line file can still choose a
                        // delimiter.
                        if ((!row.StartsWith("#")) || lastRows.Count <= 1) //Ignore inputs with a # Only if there's more than 1 line though...
                        {
                            var splitResult = Split.Split(row);
                            if (Splits == -1)
                            {
                                Splits = splitResult.Length;
                            }
                            else if (Splits != splitResult.Length)
                            {
                                isSame = false;
                                break;
                            }
                        }
                    }
                }
                // A delimiter that never splits a line (one field) is not a candidate.
                if (Splits > 1)
                {
                    delimiterTable.Add(delimiter, new Tuple<int, bool>(Splits, isSame));
                }
            }
            bool isSame2 = true;
            // Selection rule: if exactly one candidate splits every sampled line into the same
            // count, it wins. Otherwise the candidate with the most columns wins. With no
            // candidates the delimiter falls back to a comma.
            if (!delimiterTable.Any(f => f.Value.Item2)) //Not a single column is the same
            {
                isSame2 = false;
            }
            if (!isSame2 && delimiterTable.Count == 0)
            {
                //To prevent break later in CSV parse
                CSVInfo.Delimiter = ',';
            }
            else if (delimiterTable.Count(f => f.Value.Item2 == isSame2) == 1)
            {
                CSVInfo.Delimiter = delimiterTable.FirstOrDefault(f => f.Value.Item2 == isSame2).Key;
            }
            else if (delimiterTable.Count > 1)
            {
                //There are multiple equal columns:
                //Take the one with the most columns
                CSVInfo.Delimiter = delimiterTable.OrderByDescending(f => f.Value.Item1).FirstOrDefault().Key;
            }
        }

        /// <summary>
        /// Detect the maximum number of columns by looping through the first 1000 rows. So that we can configure the DataTable appropriately
        /// </summary>
        /// <param name="maxRows">Read only top x rows to safe memory and time</param>
        private void DetectMaxColumnWidth(int maxRows = 1000)
        {
            Regex Splitter = new Regex("\\" + CSVInfo.Delimiter + "(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
            if (CSVInfo.Lines.Count == 0)
            {
                CSVInfo.Columns = 0;
                return;
            }

            int i = 0;
            // Starts at 1, so a file with no delimiter at all still yields one column.
            int max = 1;
            int curIncrement;
            do
            {
                //Count the appearance of the delimiter
                curIncrement = Splitter.Split(CSVInfo.Lines[i++]).Length;
                if (curIncrement > max)
                {
                    max = curIncrement;
                }
            } while (i < CSVInfo.Lines.Count && i < maxRows);
            CSVInfo.Columns = max;
        }

        /// <summary>
        /// Finds the line number of the first datarow. It could be more than 1 if we had a bit of header data.
        /// Our aim is to fill CSVInfo.FirstDataRow
        /// </summary>
        private void FindFirstDataRow()
        {
            Regex Splitter = new Regex("\\" + CSVInfo.Delimiter + "(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
            if (CSVInfo.Lines.Count == 0)
            {
                CSVInfo.FirstDataRow = -1;
                return;
            }

            int j = 0;
            while (j < CSVInfo.Lines.Count)
            {
                var testParse = Splitter.Split(CSVInfo.Lines[j]);
                // Only the first field is unquoted to test for #. A quoted "#x" counts as a
                // comment too.
                var testString = Regex.Replace(testParse.First(), "^\"([\\S\\s]*)\"$", "$1").Replace("\"\"", "\"");
                if (!testString.StartsWith("#"))
                {
                    break;
                }
                else
                {
                    j++;
                }
            }

            //Not definitive
            if (j > 0)
            {
                //Check if the previous line was a header. Otherwise, it should be a regular "#" in a datafield.
                //If the previous line was a header...
                var testParse1 = Splitter.Split(CSVInfo.Lines[j - 1]);
                if (testParse1.Length == CSVInfo.Columns)
                {
                    //If the amount of fields equals the amount of columns? Yes, it's a header
                    j--;
                }
            }
            CSVInfo.FirstDataRow = j;
        }

        /// <summary>
        /// Create a real DataTable object out of the CSV.
        /// Also sets CSVInfo.HasHeader
        /// </summary>
        /// <param name="tableName">That this table should be called, only necessary for use in SQL.</param>
        /// <param name="checkPrimary">Whether a check should be done for a primary key or not.</param>
        /// <param name="displayHeaders">Array that contains the display headers, that are used to identify if there's a header row.</param>
        /// <param name="parsedHeaders">ParsedHeaders is an array containing the real names of the columns. Used when displayheaders is an exact match with the data from the csv</param>
        private void MakeTable(string tableName, bool checkPrimary = false, string[] primaryKey = null, string[] displayHeaders = null, string[] parsedHeaders = null, bool firstRowAsHeader = false, bool requireHeader = false, bool strictValidation = false, string requiredIdColumn = null)
        {
            Table = new DataTable(tableName);
            if (CSVInfo.Lines.Count == 0)
            {
                if (strictValidation)
                {
                    throw new FormatException("Strict CSV validation rejected an empty catalogue.");
                }
                if (requireHeader)
                {
                    throw new FormatException("CSV header is required, but the file is empty.");
                }
                return;
            }
            if (requireHeader && (displayHeaders == null || parsedHeaders == null))
            {
                throw new FormatException("CSV header cannot be validated: the configured product column names are missing.");
            }
            if ((parsedHeaders == null) ^ (displayHeaders == null))
            {
                throw new ArgumentException(
                    "MakeTable: both parameters displayHeaders and parsedHeaders need to be provided, or they both must be null");
            }
            // Headers are matched by position against the configured names. Both arrays must be
            // present together.
            bool ResetHeadersManually = (displayHeaders != null && parsedHeaders != null);
            Regex Splitter = new Regex("\\" + CSVInfo.Delimiter + "(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
            // FirstDataRow can be -1 only when there are no lines, and that case returned above.
            var FirstLine = Splitter.Split(CSVInfo.Lines[CSVInfo.FirstDataRow]);
            if (ResetHeadersManually)
            {
                if (displayHeaders.Length != parsedHeaders.Length)
                {
                    LastException =
                        $"DatabaseSettings seem corrupted. DisplayHeaders and ParsedHeaders should have the same length. Display: {displayHeaders.Length} items. Parsed: {parsedHeaders.Length} items.";
                    return;
                }
                else if (FirstLine.Length != displayHeaders.Length)
                {
                    // Headers should always be equal. It was the original file and if the user changed the name, it's the display header. Both are in the DatabaseSettings
                    if (requireHeader)
                    {
                        throw HeaderMismatch(displayHeaders, FirstLine);
                    }
                    LastException =
                        $"Table does not match the expected structure. Received a CSV with {FirstLine.Length} columns, expected {displayHeaders.Length} columns.";
                    return;
                }

                //First check if the first row is a list of column names

                // Column name cannot start with a "#". This is used as a comment sign. So replace it:
                for (int i = 0; i < FirstLine.Length; i++)
                {
                    FirstLine[i] = Regex.Replace(FirstLine[i], "^\"([\\S\\s]*)\"$", "$1").Replace("\"\"", "\"");
                    // parsedHeaders is modified in place, so the caller's array loses its quotes
                    // and leading #.
                    if (parsedHeaders[i] != null)
                        parsedHeaders[i] = Regex.Replace(parsedHeaders[i], "^\"([\\S\\s]*)\"$", "$1").Replace("\"\"", "\"");
                }
                bool FirstLineWasIgnored = FirstLine[0].StartsWith("#");
                if (FirstLineWasIgnored)
                {
                    FirstLine[0] = FirstLine[0].Substring(1);
                    if (parsedHeaders[0] != null && parsedHeaders[0].StartsWith("#"))
                        parsedHeaders[0] = parsedHeaders[0].Substring(1);
                }

                CSVInfo.HasHeader = true;
                for (int i = 0; i < FirstLine.Length; i++)
                {
                    if (!ThreeWayHeaderMatch(FirstLine[i], parsedHeaders[i], displayHeaders[i]))
                    {
                        CSVInfo.HasHeader = false;
                        // The # line was not a header, so it was a real comment. Move past it and
                        // test the next line as a header candidate.
                        if (FirstLineWasIgnored)
                        {
                            CSVInfo.FirstDataRow++;
                        }
                        break;
                    }
                }

                if (requireHeader && CSVInfo.HasHeader != true)
                {
                    throw HeaderMismatch(displayHeaders, FirstLine);
                }

                // The test below compares SecondLine by index with the configured arrays. It
                // assumes the second line has no more fields than the configured headers.
                if (CSVInfo.HasHeader == false && FirstLineWasIgnored && CSVInfo.FirstDataRow < CSVInfo.Lines.Count)
                {
                    var SecondLine = Splitter.Split(CSVInfo.Lines[CSVInfo.FirstDataRow]);
                    bool SecondLineIsHeader = true;
                    for (int i = 0; i < SecondLine.Length; i++)
                    {
                        if (!ThreeWayHeaderMatch(SecondLine[i], parsedHeaders[i], displayHeaders[i]))
                        {
                            SecondLineIsHeader = false;
                            break;
                        }
                    }

                    if (!SecondLineIsHeader)
                    {
                        EslController.LogMessage($"Parsing CSV: line {CSVInfo.FirstDataRow} was skipped because it started with a '#'. Since the line could split in the correct number of columns this may have been a false positive.");
                    }
                    else
                    {
                        CSVInfo.HasHeader = true;
                    }
                }

                for (int i = 0; i < FirstLine.Length; i++)
                {
                    // Columns always take the display names, whatever spelling the file used, so
                    // later lookups by display name work.
                    Table.Columns.Add(displayHeaders[i]);
                }
            }
            else
            {
                if (firstRowAsHeader)
                {
                    // Copy the field values into the ParsedHeaders array
                    CSVInfo.ParsedHeaders =
                        FirstLine.Select(s => (string)s.Clone()).ToArray(); //Set the headers to the first line
                    // Duplicates are numbered after ParsedHeaders is copied. ParsedHeaders keeps
                    // the raw names, and only the DataTable column names become unique. Example:
                    // A,B,A gives columns A,B,A2.
                    AutoNumberDuplicates(FirstLine);
                    for (int i = 0; i < FirstLine.Length; i++)
                    {
                        // A DataTable rejects empty or duplicate column names, so blanks become
                        // Column{i}.
                        Table.Columns.Add(string.IsNullOrWhiteSpace(FirstLine[i]) ? $"Column{i}" : FirstLine[i]);
                    }
                    CSVInfo.HasHeader = true;
                }
                else
                {
                    // Heuristic header test: all values distinct, none empty after trimming
                    // quotes, and none numeric.
                    bool allDifferent = FirstLine.Distinct().Count() == FirstLine.Length;
                    bool stringFound = !FirstLine.Any(p => string.IsNullOrEmpty(p.Trim('"')));
                    bool noNumbers = !FirstLine.Any(p => float.TryParse(p, out _));
                    //Detect how many unique entries are on the first line. Number of unique = number of columns?
                    CSVInfo.HasHeader = allDifferent && stringFound && noNumbers; //Do not make it a strict restriction.

                    //Copy the field values into the ParsedHeaders array
                    try
                    {
                        for (int i = 0; i < FirstLine.Length; i++)
                        {
                            FirstLine[i] = Regex.Replace(FirstLine[i], "^\"([\\S\\s]*)\"$", "$1").Replace("\"\"", "\"");
                        } // Remove double quotes from the header

                        // Column name cannot start with a "#". This is used as a comment sign. So replace it:
                        if (FirstLine[0].StartsWith("#"))
                        {
                            FirstLine[0] = FirstLine[0].Substring(1);
                        }
                    }
                    catch
                    {
                        //do nothing
                    }

                    // ParsedHeaders is sized by CSVInfo.Columns when there is no header. That can
                    // be wider than the first line.
                    CSVInfo.ParsedHeaders = CSVInfo.HasHeader.Value
                        ? FirstLine.Select(s => (string)s.Clone()).ToArray()
                        : new string[CSVInfo.Columns];
                    for (int i = 0; i < FirstLine.Length; i++)
                    {
                        Table.Columns.Add(CSVInfo.HasHeader.Value
                            ? Regex.Replace(FirstLine[i], "^\"([\\S\\s]*)\"$", "$1").Replace("\"\"", "\"")
                            : $"Column{i}");
                    }
                }
            }

            if (checkPrimary)
            {
                if (primaryKey != null)
                {
                    //Take the primary key fields out of the table:
                    Table.PrimaryKey = Table.Columns.Cast<DataColumn>().Where(p => primaryKey.Contains(p.ColumnName))
                        .ToArray();
                }
                else //Try the default option:
                {
                    // The fallback key uses the barcode field index when it is configured (zero or
                    // more), and otherwise the ID field index. An index past the column count
                    // gives a null column.
                    var idColumn =
                        Settings.Default.BarcodeFieldNr < 0 ? Convert.ToInt32(Settings.Default.IdFieldNr) : Convert.ToInt32(Settings.Default.BarcodeFieldNr);
                    Table.PrimaryKey = new DataColumn[] { Table.Columns[idColumn] };
                }
            }
            //Only parse/look at the datarows. Not the header
            int rowIndex = CSVInfo.FirstDataRow + ((bool)CSVInfo.HasHeader ? 1 : 0);
            int length = CSVInfo.Lines.Count;
            int fieldLength = Table.Columns.Count;
            if (strictValidation)
            {
                // Contains(key) alone is not enough. Table.PrimaryKey is built from columns whose
                // names appear in primaryKey, so the length check also catches a configured key
                // listed twice.
                if (primaryKey == null || primaryKey.Length == 0 || primaryKey.Any(key => !Table.Columns.Contains(key)) ||
                    Table.PrimaryKey.Length != primaryKey.Length)
                {
                    throw new FormatException("Strict CSV validation requires all configured primary key columns to exist.");
                }
                if (requiredIdColumn != null && !Table.Columns.Contains(requiredIdColumn))
                {
                    throw new FormatException("Strict CSV validation requires the configured product ID column to exist.");
                }
                // Strict mode also checks the header line's syntax and field count, not just the
                // data rows. Nulls in the header are rejected, not repaired.
                if (CSVInfo.HasHeader == true)
                {
                    ParseStrictCsvRow(CSVInfo.Lines[CSVInfo.FirstDataRow], CSVInfo.Delimiter, fieldLength,
                        GetCSVLineNumber(CSVInfo.FirstDataRow));
                }
            }
            for (; rowIndex < length; rowIndex++)
            {
                //Parse the datarows
                if (strictValidation)
                {
                    // Strict mode maps the list index back to the physical file line. Blank lines
                    // were dropped by ReadLines, so index+1 would point at the wrong line in error
                    // messages and repair summaries.
                    var lineNumber = GetCSVLineNumber(rowIndex);
                    var rawLine = CSVInfo.Lines[rowIndex];
                    // Nulls are stripped before parsing so the inner parser's null rejection does
                    // not fire for data rows. The strip is logged as a repair, but only after the
                    // row has passed every check.
                    var hadNulls = rawLine.IndexOf('\0') >= 0;
                    if (hadNulls)
                    {
                        rawLine = rawLine.Replace("\0", string.Empty);
                    }
                    var fields = ParseStrictCsvRow(rawLine, CSVInfo.Delimiter, fieldLength, lineNumber, true,
                        out var quotesRepaired);
                    var row = Table.NewRow();
                    row.ItemArray = fields.Cast<object>().ToArray();
                    if (requiredIdColumn != null && string.IsNullOrWhiteSpace(row[requiredIdColumn].ToString()))
                    {
                        throw new FormatException($"CSV line {lineNumber}: the product ID value is blank. Import rejected.");
                    }
                    if (Table.PrimaryKey.Any(key => string.IsNullOrWhiteSpace(row[key].ToString())))
                    {
                        throw new FormatException($"CSV line {lineNumber}: a primary key value is blank. Import rejected.");
                    }
                    // Find needs Table.PrimaryKey to be set. The strict checks above guarantee it
                    // has exactly the configured key columns, so a duplicate key aborts the whole
                    // import instead of skipping the row.
                    if (Table.Rows.Find(Table.PrimaryKey.Select(key => row[key]).ToArray()) != null)
                    {
                        throw new FormatException($"CSV line {lineNumber}: duplicate primary key. Import rejected.");
                    }
                    Table.Rows.Add(row);
                    // Repairs are recorded only after Rows.Add succeeds. If a later line throws,
                    // the rejection summary can still list repairs from earlier accepted lines,
                    // even though the whole import is discarded.
                    if (hadNulls) RecordRepair(lineNumber, "Null characters removed");
                    if (quotesRepaired) RecordRepair(lineNumber, "Quote formatting repaired by treating unescaped quotes as text");
                    if (hadNulls || quotesRepaired) RepairedRows++;
                }
                else if (!string.IsNullOrEmpty(CSVInfo.Lines[rowIndex].Trim(CSVInfo.Delimiter)))
                {
                    //Only add it if there is at least one fieldValue
                    var dr = Table.NewRow();
                    //Only fields between qoutes "" are permitted to contain commas (delimiter) so split at these occurences
                    var rowContents = CSVInfo.Lines[rowIndex];
                    //Remove the null-character at the end
                    if (rowContents.Contains('\0'))
                    {
                        Exceptions++;
                        // rowIndex+1 here is the index among non-blank lines. It is not the
                        // physical line number once blank lines were skipped.
                        LastException = $"Line {rowIndex + 1}: Removed null terminator character";
                        rowContents = rowContents.Replace("\0", null);
                    }
                    //"Find all commas (delimiters) not within quotes (qualifiers)"
                    bool worksWithSplit = true;
                    // The regex split is used only for a non-zero even number of quotes. An odd
                    // count would make the look-ahead split badly, so the line falls back to a
                    // plain split that keeps the quotes in the values.
                    int quoteCount = rowContents.Count(f => f == '\"');
                    if (quoteCount == 0 || quoteCount % 2 == 1)
                        worksWithSplit = false;
                    string[] fieldValues = worksWithSplit
                        ? Splitter.Split(rowContents) //Find commas not surrounded by \" pattern
                        : rowContents.Split(CSVInfo.Delimiter);
                    // Extra fields beyond the column count are silently dropped. Missing trailing
                    // fields stay DBNull.
                    int limit = Math.Min(fieldValues.Length, fieldLength);
                    if (worksWithSplit)
                    {
                        //Remove qoutes around fields
                        for (int f = 0; f < limit; f++)
                        {
                            var fieldValue = fieldValues[f];
                            //strip first and last char if has qoutes and replace two qoutes within string with one
                            if (fieldValue.Length >= 2 && fieldValue[0] == '\"' &&
                                fieldValue[fieldValue.Length - 1] == '\"')
                                fieldValue = fieldValue.Substring(1, fieldValue.Length - 2).Replace("\"\"", "\"");
                            dr[f] = fieldValue;
                        }
                    }
                    else
                    {
                        for (int f = 0; f < limit; f++)
                        {
                            dr[f] = fieldValues[f];
                        }
                    }

                    try
                    {
                        // In lenient mode a duplicate key keeps the first row and records only the
                        // last error in LastException. Exceptions counts every failure.
                        if (checkPrimary && dr.Table.PrimaryKey.Length != 0)
                        {
                            object[] key = dr.Table.PrimaryKey?.Select(p => dr[p])?.ToArray();
                            if (Table.Rows.Find(key) == null)
                            {
                                Table.Rows.Add(dr);
                            }
                            else
                            {
                                Exceptions++;
                                LastException = $"Line {rowIndex + 1}: Primary key ({string.Join("+", Array.ConvertAll(key, item => item.ToString()))}) is not unique.";
                            }
                        }
                        else
                        {
                            Table.Rows.Add(dr);
                        }
                    }
                    catch (Exception ex)
                    {
                        Exceptions++;
                        LastException = ex.Message;
                    }
                }
            }
            // A file with only a header, or only comment lines, is rejected in strict mode even
            // though each line parsed.
            if (strictValidation && Table.Rows.Count == 0)
            {
                throw new FormatException("Strict CSV validation rejected an empty catalogue.");
            }
        }

        private static string[] ParseStrictCsvRow(
            string line, char delimiter, int expectedColumns, int lineNumber)
        {
            return ParseStrictCsvRow(line, delimiter, expectedColumns, lineNumber, false, out _);
        }

        /// <summary>
        /// Strict parser entry point. It first tries a full RFC-style parse. Only if that fails on
        /// a quote problem, and allowQuoteRepair is set, does it retry field by field on a plain
        /// delimiter split. Repair is accepted only when the plain split gives exactly
        /// expectedColumns fields. This keeps a quoted field that contains the delimiter from being
        /// "repaired" into the wrong column count.
        /// </summary>
        private static string[] ParseStrictCsvRow(
            string line, char delimiter, int expectedColumns, int lineNumber, bool allowQuoteRepair,
            out bool repaired)
        {
            repaired = false;
            // Null characters are rejected here rather than stripped. The strict row loop strips
            // them before calling this, so only the header row can reach this rejection.
            if (line.IndexOf('\0') >= 0)
            {
                throw new FormatException($"CSV line {lineNumber}: null character. Import rejected.");
            }
            try
            {
                return ParseStrictCsvRowCore(line, delimiter, expectedColumns, lineNumber);
            }
            catch (UnexpectedCsvQuoteException unexpectedQuoteError)
            {
                // A syntactically valid row may contain an unescaped quote inside unquoted field(s).
                // Split raw fields independently and keep other quoting rules strict per field.
                // If any quoted field is still invalid, preserve the original rejection.
                var rawFields = line.Split(delimiter);
                // Example: with a comma delimiter and 3 expected columns, the row 12,5" screen,9
                // splits into 3 raw fields and can be repaired. The row "a,b",c splits into 3 and
                // gets past this check, but field 0 then fails the open-quote rule at 715.
                if (!allowQuoteRepair || rawFields.Length != expectedColumns)
                {
                    throw new FormatException(unexpectedQuoteError.Message, unexpectedQuoteError);
                }
                var fields = new string[rawFields.Length];
                for (var i = 0; i < rawFields.Length; i++)
                {
                    try
                    {
                        fields[i] = ParseStrictCsvRowCore(rawFields[i], delimiter, 1, lineNumber)[0];
                    }
                    catch (UnexpectedCsvQuoteException)
                    {
                        // A field that opens a quote but never closes it was most likely split at
                        // a delimiter inside quotes. Treating it as text would shift columns, so
                        // the original quote error is rethrown.
                        if (rawFields[i].StartsWith("\"") && !rawFields[i].EndsWith("\""))
                        {
                            throw new FormatException(unexpectedQuoteError.Message, unexpectedQuoteError);
                        }
                        // A field wrapped in quotes but still invalid inside, such as "a"b", only
                        // loses its outer quotes. Any inner quotes stay as literal text and
                        // doubled quotes are not collapsed. This is the "unescaped quotes as text"
                        // repair.
                        fields[i] = rawFields[i].Length >= 2 && rawFields[i].StartsWith("\"") && rawFields[i].EndsWith("\"")
                            ? rawFields[i].Substring(1, rawFields[i].Length - 2)
                            : rawFields[i];
                        repaired = true;
                    }
                }
                return fields;
            }
        }

        /// <summary>
        /// Single-pass state machine. A quote may only open a field at its very start. Two quotes
        /// in a row inside quotes become one literal quote. Text after a closing quote is an error.
        /// Line breaks inside quotes cannot occur because input is already split into lines, so an
        /// open quote at the end is reported as unclosed.
        /// </summary>
        private static string[] ParseStrictCsvRowCore(
            string line, char delimiter, int expectedColumns, int lineNumber)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            bool fieldWasQuoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var character = line[i];
                if (character == '\0')
                {
                    throw new FormatException($"CSV line {lineNumber}: null character. Import rejected.");
                }
                if (inQuotes)
                {
                    if (character == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                            fieldWasQuoted = true;
                        }
                    }
                    else
                    {
                        field.Append(character);
                    }
                }
                else if (character == delimiter)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    fieldWasQuoted = false;
                }
                else if (character == '"')
                {
                    // fieldWasQuoted catches "a""b" written as "a" followed by "b". A second
                    // opening quote after a closed quoted field is rejected instead of being
                    // joined onto the field.
                    if (field.Length > 0 || fieldWasQuoted)
                    {
                        throw new UnexpectedCsvQuoteException($"CSV line {lineNumber}: unexpected quote inside a field. Import rejected.");
                    }
                    inQuotes = true;
                }
                else
                {
                    if (fieldWasQuoted)
                    {
                        throw new UnexpectedCsvQuoteException($"CSV line {lineNumber}: unexpected text after a closing quote. Import rejected.");
                    }
                    field.Append(character);
                }
            }
            if (inQuotes)
            {
                throw new UnexpectedCsvQuoteException($"CSV line {lineNumber}: unclosed quoted field. Embedded line breaks are not supported in strict mode. Import rejected.");
            }
            fields.Add(field.ToString());
            // A column-count mismatch is a plain FormatException, not an
            // UnexpectedCsvQuoteException. The repair path therefore never handles it, and short
            // or long rows are always rejected.
            if (fields.Count != expectedColumns)
            {
                throw new FormatException($"CSV line {lineNumber}: expected {expectedColumns} fields, received {fields.Count}. Import rejected.");
            }
            return fields.ToArray();
        }

        private static FormatException HeaderMismatch(string[] expected, string[] received)
        {
            static string Describe(string[] names)
            {
                var text = string.Join(";", names)
                    .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
                // Names are joined and control characters are escaped, capped at 300 characters,
                // so one bad header cannot flood the log.
                return text.Length <= 300 ? text : text.Substring(0, 300) + "...";
            }
            return new FormatException($"CSV header mismatch. Expected {expected.Length} columns in order [{Describe(expected)}]; received {received.Length} [{Describe(received)}]. Original CSV names or configured display names must match in the same order.");
        }

        private sealed class UnexpectedCsvQuoteException : Exception
        {
            public UnexpectedCsvQuoteException(string message) : base(message)
            {
            }
        }

        public sealed class CSVRepairSummary
        {
            private const int MaxReportedLines = 40;
            private readonly List<int> lines = new();

            public string Description { get; }
            public int RowCount { get; private set; }
            public IReadOnlyList<int> LineNumbers => lines;

            internal CSVRepairSummary(string description)
            {
                Description = description;
            }
            internal void AddLine(int lineNumber)
            {
                // RowCount counts every repaired line, even past the 40 stored.
                RowCount++;
                if (lines.Count < MaxReportedLines)
                {
                    lines.Add(lineNumber);
                }
            }
        }

        private static bool ThreeWayHeaderMatch(string fromCsv, string parsedHeader, string displayHeader)
        {
            // A blank CSV cell matches only a blank configured name. The display name is not
            // considered in that case.
            if (string.IsNullOrWhiteSpace(fromCsv) && !string.IsNullOrWhiteSpace(parsedHeader))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(fromCsv) && string.IsNullOrWhiteSpace(parsedHeader))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(displayHeader))
            {
                EslController.LogException("Match failed. DisplayHeader contained an empty header, your DB settings may be corrupted");
                return false;
            }

            if (fromCsv.Equals(parsedHeader) || fromCsv.Equals(displayHeader))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Duplicate values are given a number starting at 2. The 1st occurrence has no suffix.
        /// For example:
        /// Col1, Col2, Col12, Col22, Col13
        /// </summary>
        private static void AutoNumberDuplicates(string[] input)
        {
            if (input == null)
                return;
            var dict = new Dictionary<string, int>();
            for (int i = 0; i < input.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(input[i]))
                    continue;
                if (dict.ContainsKey(input[i]))
                {
                    // The first repeat gets suffix 2, so X,X,X becomes X,X2,X3. A suffixed name
                    // can still collide with an existing name such as X2.
                    int count = ++dict[input[i]];
                    input[i] = $"{input[i]}{count}";
                }
                else
                {
                    dict.Add(input[i], 1);
                }
            }
        }

        /// <summary>
        /// Will try to guess the primary key: 
        /// Primary Key: The dataColumn where all the values are unique, preferably the datacolumn with only unique values ever. It doesn't check that.
        /// </summary>
        private void GuessPrimaryKeyColumn()
        {
            Table.PrimaryKey = new DataColumn[]
            {
                Table.Columns.Cast<DataColumn>().FirstOrDefault(p =>
                    Table.Rows.Cast<DataRow>().Select(q => q[p]).Distinct().Count() == Table.Rows.Count)
            };
        }

        private bool CompareStructure()
        {
            _IsProductModTable = HasModColumn();

            // A leading byte order mark left in a column name is trimmed before comparing.
            if (!Table.Columns.Cast<DataColumn>().Select(p => p.ColumnName.Trim('\uFEFF'))
                .SequenceEqual(TableHelper.Products.Columns.Cast<DataColumn>().Select(p => p.ColumnName.Trim('\uFEFF'))))
            {
                //Not the same column names!
                bool? hascolNames = CSVInfo.HasHeader;
                // Different names are still accepted when the file had no detected header and the
                // column counts match, because the data is positional. Otherwise the result falls
                // back to whether it looks like a mod table.
                if (hascolNames != false || Table.Columns.Count != TableHelper.Products.Columns.Count)
                {
                    //If the column names don't match, it should not import any information at all
                    //due to possible alignment issues.
                    return _IsProductModTable.Value;
                }
            } //Else: apparently the same column names

            return true;
        }

        /// <summary>
        /// Returns if this DataTable is the ProductMod table. (Identifies if it has a Mod column)
        /// If so, we want to send this table to an EslSourceFolder so we don't post invalid mod data fields.
        /// </summary>
        private bool HasModColumn()
        {
            //Check if this is the DataTable that we want to send to an event source folder
            bool shouldIsend = Table.Columns.Count == TableHelper.Products.Columns.Count || Table.Columns.Count - 1 ==
                TableHelper.Products.Columns.Count; //With or without the optional mod column

            if (shouldIsend)
            {
                //Check if any column is special:
                var cols = Table.Columns.Cast<DataColumn>()
                    .Where(p => !TableHelper.Products.Columns.Cast<DataColumn>().Contains(p));
                return
                    Table.Rows.Cast<DataRow>().Select(k => Convert.ToString(k[cols.FirstOrDefault()]))
                        .All(m => (m == "I" || m == "R" || m == "D" || m == "")); //If so, it's a mod table!
            }

            return false;
        }

        #endregion

        public class CsvInfo
        {
            public bool? HasHeader { get; set; }
            public int FirstDataRow { get; set; }
            public string[] ParsedHeaders { get; set; }
            public int Columns { get; set; }
            public char Delimiter { get; set; }
            public List<string> Lines { get; set; } //Each line in this CSV
            public string FileName { get; set; } //The path of the file
        } //------------------------------End CSVInfo object
    }
}
