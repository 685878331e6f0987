/*
 * Writes lists to .xlsx files with NPOI, and reads the first sheet of an .xlsx stream back into
 * dictionaries keyed by header text. Export builds columns by reflection over the element type's
 * public properties and localizes each property name for the header row. It splits the rows across
 * sheets of at most 50,000 data rows each. Smaller helpers write two-column Name/Id sheets, add a
 * highlight driven by an error in another cell, and convert cells to plain values.
 * GetAllPagesAsync collects every page of a paged query into one list, and OpenTemporaryFile hands
 * a file out as a stream that deletes it on close.
 */
using Melteria.Masterdata;
using Melteria.Shared.Common;
using Microsoft.Extensions.Localization;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;

public static class ExcelHelper
{
    /// <summary>
    /// The file at filePath is created, or overwritten if it exists. Properties named in
    /// ignoredColumns are left out, and the order of the remaining properties sets the column order
    /// for both header and data rows.
    /// </summary>
    public static void ExportListToExcel<T>(this IReadOnlyList<T> data, IStringLocalizer localizer, string filePath, IEnumerable<string>? ignoredColumns = null)
    {
        IEnumerable<string> ignoredColumnsNonNull = ignoredColumns ?? Enumerable.Empty<string>();
        System.Reflection.PropertyInfo[] properties = typeof(T).GetProperties()
            .Where(p => !ignoredColumnsNonNull.Contains(p.Name))
            .ToArray(); // Convert to array to ensure deterministic order

        int chunkSize = 50000; // Adjust this value based on your needs
        // This is ceiling division. For example, 120,000 rows give 2 + 1 = 3 sheets holding
        // 50,000, 50,000 and 20,000 rows, while exactly 100,000 rows give 2 sheets.
        int sheetCount = (data.Count / chunkSize) + ((data.Count % chunkSize) > 0 ? 1 : 0);

        using (FileStream fileStream = new(filePath, FileMode.Create))
        {
            using XSSFWorkbook workbook = new();
            // With no data the loop below never runs, so a single header-only sheet is written
            // instead of a workbook with no sheets.
            if (sheetCount == 0)
            {
                ISheet sheet = workbook.CreateSheet("Sheet 1");
                CreateHeaderRow(properties, localizer, sheet);
            }
            for (int sheetIndex = 0; sheetIndex < sheetCount; sheetIndex++)
            {
                ISheet sheet = workbook.CreateSheet($"Sheet {sheetIndex + 1}");

                // Create header row
                CreateHeaderRow(properties, localizer, sheet);

                // Create data cells in chunks to avoid memory pressure
                int start = sheetIndex * chunkSize;
                // start and end are absolute indexes into data, and CreateDataRows maps them back
                // to rows 1 through 50,000 of this sheet.
                int end = Math.Min(start + chunkSize, data.Count);
                CreateDataRows(data, properties, start, end, sheet, chunkSize);
            }

            // Write the workbook to the file stream
            workbook.Write(fileStream, false);

        }
    }
    /// <summary>
    /// Writes the localized Name and Id headers in columns 0 and 1, the same columns that
    /// WriteDataRow fills.
    /// </summary>
    internal static void WriteSheetHeaders(ISheet sheet, IStringLocalizer localizer)
    {
        IRow headerRow = sheet.CreateRow(0);
        headerRow.CreateCell(0).SetCellValue(localizer["Name"]);
        headerRow.CreateCell(1).SetCellValue(localizer["Id"]);
    }

    /// <summary>
    /// Highlights the cell in column colBIndex on row rowIndex whenever the cell in column
    /// colDIndex on that same row evaluates to an error. Both indexes are zero-based. For rowIndex
    /// 4 and colDIndex 3 the rule formula is ISERROR(D5), and with colBIndex 1 it applies to the
    /// single cell B5.
    /// </summary>
    internal static void ApplyErrorConditionalFormattingToColumn(ISheet sheet, int rowIndex, int colBIndex, int colDIndex, ICellStyle errorStyle)
    {
        var sheetCF = sheet.SheetConditionalFormatting;

        // Create a conditional formatting rule: =ISERROR(D{rowIndex + 1})
        string formula = $"ISERROR({GetCellReference(rowIndex, colDIndex)})";
        var rule = sheetCF.CreateConditionalFormattingRule(formula);

        // Set the fill color to highlight the cell if the rule matches
        var patternFmt = rule.CreatePatternFormatting();
        byte red = 0xFF, green = 0xBD, blue = 0xC0; // Light red color
        XSSFColor customColor = new XSSFColor(new byte[] { red, green, blue });
        patternFmt.FillBackgroundColorColor = customColor;
        patternFmt.FillPattern = FillPattern.SolidForeground;

        // Create border formatting
        var borderFmt = rule.CreateBorderFormatting();
        borderFmt.BorderBottom = BorderStyle.Thin;
        borderFmt.BorderLeft = BorderStyle.Thin;
        borderFmt.BorderRight = BorderStyle.Thin;
        borderFmt.BorderTop = BorderStyle.Thin;

        // Set the border color (e.g., Red)
        borderFmt.BottomBorderColor = IndexedColors.Red.Index;
        borderFmt.LeftBorderColor = IndexedColors.Red.Index;
        borderFmt.RightBorderColor = IndexedColors.Red.Index;
        borderFmt.TopBorderColor = IndexedColors.Red.Index;

        // Apply the conditional formatting rule to the Column B
        var regions = new[]
        {
        new CellRangeAddress(rowIndex, rowIndex, colBIndex, colBIndex), // Column B
    };
        // Each call adds a separate rule covering one cell, so marking many rows adds one rule per
        // row.
        sheetCF.AddConditionalFormatting(regions, rule);
    }

    /// <summary>
    /// Both overloads write Name to column 0 and Id as text to column 1. Row 0 holds the headers
    /// from WriteSheetHeaders, so data rows start at 1.
    /// </summary>
    internal static void WriteDataRow(ISheet sheet, int rowIndex, ExportToExcelBaseDto item)
    {
        IRow row = sheet.CreateRow(rowIndex);
        row.CreateCell(0).SetCellValue(item.Name);
        row.CreateCell(1).SetCellValue(item.Id.ToString());
    }
    internal static void WriteDataRow(ISheet sheet, int rowIndex, ExportEnumToExcelBaseDto item)
    {
        IRow row = sheet.CreateRow(rowIndex);
        row.CreateCell(0).SetCellValue(item.Name);
        row.CreateCell(1).SetCellValue(item.Id.ToString());
    }
    /// <summary>
    /// Fills one cell per property for data[rowIndex], and a null value becomes an empty string.
    /// Collections of reference-type elements are joined with ", ", so a list of "A" and "B"
    /// becomes "A, B". Strings are not split. Collections of value types such as List&lt;int&gt; do
    /// not match IEnumerable&lt;object&gt;, so they fall to ToString.
    /// </summary>
    internal static void CreateDataCells<T>(IReadOnlyList<T> data, System.Reflection.PropertyInfo[] properties, int rowIndex, IRow row)
    {
        for (int i = 0; i < properties.Length; i++)
        {
            ICell cell = row.CreateCell(i);
            object? value = properties[i].GetValue(data[rowIndex]);
            string cellValue = value is IEnumerable<object> enumerable
                ? string.Join(", ", enumerable)
                : value?.ToString() ?? "";
            cell.SetCellValue(cellValue);
        }
    }
    /// <summary>
    /// Header text is the localizer's value for each property name, in the same column order as the
    /// data cells.
    /// </summary>
    private static void CreateHeaderRow(System.Reflection.PropertyInfo[] properties, IStringLocalizer localizer, ISheet sheet)
    {
        IRow headerRow = sheet.CreateRow(0);
        for (int i = 0; i < properties.Length; i++)
        {
            ICell cell = headerRow.CreateCell(i);
            cell.SetCellValue(localizer[properties[i].Name]);
        }
    }
    private static void CreateDataRows<T>(IReadOnlyList<T> data, System.Reflection.PropertyInfo[] properties, int start, int end, ISheet sheet, int chunkSize)
    {
        for (int i = start; i < end; i++)
        {
            // The row index restarts on each sheet and is shifted past the header. Data index
            // 50,000 lands on row 1 of the second sheet, and index 50,001 lands on row 2.
            IRow row = sheet.CreateRow((i % chunkSize) + 1);
            CreateDataCells(data, properties, i, row);
        }
    }

    /// <summary>
    /// Reads every row of a list for an export, one page of the largest allowed size at a time, so
    /// the shared page cap stays as it is.
    /// </summary>
    public static async Task<List<T>> GetAllPagesAsync<T>(this PagedResultRequestDto input, Func<Task<ResultDto<PagedResultDto<T>>>> getPage)
    {
        // The delegate must read this same input object, because paging advances only by changing
        // its SkipCount. Any SkipCount and MaxResultCount the caller had set are overwritten.
        input.MaxResultCount = LimitedResultRequestDto.MaxMaxResultCount;
        input.SkipCount = 0;
        var items = new List<T>();
        PagedResultDto<T> page;
        // The loop always fetches at least one page. With TotalCount 2,500 and a cap of 1,000, it
        // reads pages at skips 0, 1,000 and 2,000, then stops once SkipCount reaches 3,000.
        do
        {
            page = (await getPage()).Value;
            items.AddRange(page.Items);
            input.SkipCount += input.MaxResultCount;
        } while (input.SkipCount < page.TotalCount);
        return items;
    }

    /// <summary>
    /// Opens an export's temporary file for the caller to stream; the file is deleted when the
    /// stream is closed.
    /// </summary>
    public static FileStream OpenTemporaryFile(string filePath) =>
        new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

    private static string GetCellReference(int rowIndex, int colIndex)
    {
        // Convert zero-based column index and row index to a cell reference (e.g., A1, B2)
        return new CellReference(rowIndex, colIndex).FormatAsString();
    }
    /// <summary>
    /// Reads only the first sheet, treating row 0 as headers and each later row as one dictionary.
    /// Rows not defined in the sheet are skipped, but a defined row is added even if all its cells
    /// are blank. Missing cells become empty strings.
    /// </summary>
    public static List<Dictionary<string, object>> ParseXlsxFile(this Stream fileStream)
    {
        var workbook = new XSSFWorkbook(fileStream);
        var sheet1 = workbook.GetSheetAt(0);

        // The first row holds the headers
        var data = new List<Dictionary<string, object>>();
        var headerRowIndex = 0;
        int dataStartRowIndex = 1;
        var headerRow = sheet1.GetRow(headerRowIndex);
        // LastCellNum is one past the last header cell, so the loop stops before it.
        var lastCellNum = headerRow.LastCellNum;
        var lastRowNum = sheet1.LastRowNum;

        for (var i = dataStartRowIndex; i <= lastRowNum; i++)
        {
            var row = sheet1.GetRow(i);
            if (row == null)
            {
                continue;
            }
            var rowData = new Dictionary<string, object>();
            
            for (var j = 0; j < lastCellNum; j++)
            {
                // Unhiding changes only the in-memory workbook, and the cell is read the same way
                // whether its column was hidden or not.
                if (sheet1.IsColumnHidden(j)) sheet1.SetColumnHidden(j, false); //check hidden columns
                ICell cell = row.GetCell(j);
                object value = GetCellValue(cell, workbook) ?? "";

                // Duplicate header texts share a key, and so do header cells that are empty or of
                // an unhandled type, which are all keyed as "". In either case the rightmost such
                // column's value is the one kept.
                string key = GetHeaderCellValue(headerRow.GetCell(j)) ?? "";

                rowData[key] = value;
            }

            data.Add(rowData);
        }
        return data;
    }
    /// <summary>
    /// A formula header yields the formula text rather than its result. Numbers use the current
    /// culture's ToString, so 1.5 may read as "1,5".
    /// </summary>
    internal static string? GetHeaderCellValue(ICell? cell)
    {
        if (cell == null) return null;

        switch (cell.CellType)
        {
            case CellType.String:
                return cell.StringCellValue;
            case CellType.Numeric:
                return cell.NumericCellValue.ToString();
            case CellType.Boolean:
                return cell.BooleanCellValue.ToString();
            case CellType.Formula:
                return cell.CellFormula;

            default:
                return null;
        }
    }
    /// <summary>
    /// Date-formatted numbers come back as DateTime and other numbers as double. Formulas are
    /// resolved through their cached result, so nothing is recalculated. Blank cells and plain
    /// error cells fall to the default case and give null.
    /// </summary>
    internal static object? GetCellValue(ICell? cell, IWorkbook workbook)
    {
        if (cell == null)
            return null;

        switch (cell.CellType)
        {
            case CellType.String:
                return cell.StringCellValue;
            case CellType.Numeric:
                if (DateUtil.IsCellDateFormatted(cell))
                {
                    return cell.DateCellValue;
                }
                else
                {
                    return cell.NumericCellValue;
                }
            case CellType.Boolean:
                return cell.BooleanCellValue;
            case CellType.Formula:
                return GetCellValue(cell, cell.CachedFormulaResultType, workbook);
            default:
                return null;
        }
    }
    /// <summary>
    /// Interprets a formula cell by its cached result type. Unlike the plain-cell overload, it
    /// returns an error result as text instead of null.
    /// </summary>
    internal static object? GetCellValue(ICell cell, CellType resultType, IWorkbook workbook)
    {
        switch (resultType)
        {
            case CellType.String:
                return cell.StringCellValue;
            case CellType.Numeric:
                if (DateUtil.IsCellDateFormatted(cell))
                {
                    return cell.DateCellValue;
                }
                else
                {
                    return cell.NumericCellValue;
                }
            case CellType.Boolean:
                return cell.BooleanCellValue;
            case CellType.Error:
                // Handle formula errors
                // Error results are returned as their display text, for example "#N/A", so they
                // reach callers as strings rather than null.
                return FormulaError.ForInt(cell.ErrorCellValue).String;
            default:
                return null;
        }
    }
}
