// Replacement for the Google.Apis.Sheets.v4 client library's Data classes: only the properties that
// src/Program.cs sets or reads.

namespace Google.Apis.Sheets.v4.Data;

public class Spreadsheet { public IList<Sheet> Sheets { get; set; } }
public class Sheet { public SheetProperties Properties { get; set; } }

public class SheetProperties
{
    public int? SheetId { get; set; }
    public string Title { get; set; }
    public GridProperties GridProperties { get; set; }
}

public class GridProperties { public int? FrozenRowCount { get; set; } }
public class BatchUpdateSpreadsheetRequest { public IList<Request> Requests { get; set; } }

public class Request
{
    public AddSheetRequest AddSheet { get; set; }
    public DeleteSheetRequest DeleteSheet { get; set; }
    public UpdateSheetPropertiesRequest UpdateSheetProperties { get; set; }
    public RepeatCellRequest RepeatCell { get; set; }
}

public class AddSheetRequest { public SheetProperties Properties { get; set; } }
public class DeleteSheetRequest { public int? SheetId { get; set; } }

public class UpdateSheetPropertiesRequest
{
    public SheetProperties Properties { get; set; }
    public object Fields { get; set; }
}

public class RepeatCellRequest
{
    public GridRange Range { get; set; }
    public CellData Cell { get; set; }
    public object Fields { get; set; }
}

public class GridRange
{
    public int? SheetId { get; set; }
    public int? StartRowIndex { get; set; }
    public int? EndRowIndex { get; set; }
}

public class CellData { public CellFormat UserEnteredFormat { get; set; } }
public class CellFormat { public TextFormat TextFormat { get; set; } }
public class TextFormat { public bool? Bold { get; set; } }
public class ValueRange { public IList<IList<object>> Values { get; set; } }
