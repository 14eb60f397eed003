/*
 * Pulls a per-simulation production, issue, process and sales summary from SQL Server and writes
 * it into a Google Sheets tab named "GM-" plus the current date and hour. Main first runs
 * googlesheetdataupdate, which fills a DataTable and maps each row to a fixed 28-value list. It
 * then makes sure the tab exists, writes a header row if row 1 is empty, freezes and bolds that
 * row, and appends the data. Main then deletes the previous day's tabs for the 01:00 and 07:00
 * slots. Each Sheets helper builds its own SheetsService through GetGoogleSheetService. Errors are
 * caught and written to a text log rather than rethrown, so a failed export still lets the
 * deletion step run.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Dalnelin
{
    class Program
    {
        /// <summary>
        /// Computed once when the class is initialized, so every helper in one run targets the same
        /// tab. "hh" is the 12-hour clock, so a run at 13:25 and one at 01:25 both end in "01:00".
        /// The "/" in a custom format is replaced by the current culture's date separator.
        /// </summary>
        static string currentdate = DateTime.Now.ToString("dd/MM/yyyy hh:00");
        /// <summary>
        /// Fixed absolute path; if it cannot be written, Log drops the message silently.
        /// </summary>
        static string logFile = @"E:\newdesign\Interfaceservice\AutoTask3\DailyReportLog.txt";

        /// <summary>
        /// Read once at class initialization and used for the single query in
        /// googlesheetdataupdate.
        /// </summary>
        static string connStr = ConfigurationManager.ConnectionStrings["connstring"].ConnectionString;

        /// <summary>
        /// Shared by CreateSheetIfNotExists, AddHeadersIfMissing, FormatHeaderRow and
        /// AppendRowsToSheet; AppendRowsToSheet reads it directly instead of taking a parameter.
        /// </summary>
        static string tempsheetName = "GM-" + currentdate;
        /// <summary>
        /// Export runs before cleanup, so a tab created in this run is never among those deleted,
        /// since those names always carry yesterday's date.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Log("Task Started.");

                // Exceptions inside this call are logged there and not rethrown, so the deletion
                // below still runs after a failed export.
                googlesheetdataupdate();


                string lastdate01hrs;
                string lastdate07hrs;
                string[] prefixes = new string[] { "GM-" };

                // Both names use yesterday's date with the hour forced to 01:00 or 07:00, matching
                // tempsheetName values from runs in those hour slots. Tabs for yesterday's other
                // hours are left in place.
                DateTime now = DateTime.Now;
                now = now.AddDays(-1);
                lastdate01hrs = now.ToString("dd/MM/yyyy 01:00");

                now = DateTime.Now;
                now = now.AddDays(-1);
                lastdate07hrs = now.ToString("dd/MM/yyyy 07:00");



                // Only one prefix is listed; each entry deletes two tabs, so adding prefixes
                // multiplies the spreadsheet round trips.
                foreach (string prefix in prefixes)
                {
                    string sheetName = prefix + lastdate07hrs;
                    DeleteSheetIfExists(sheetName);
                    sheetName = prefix + lastdate01hrs;
                    DeleteSheetIfExists(sheetName);
                }
                // Logged even when neither tab existed, because DeleteSheetIfExists returns
                // quietly on a missing tab.
                Log("Google Sheet Previous Sheets Deleted successfully.");


            }
            catch (Exception ex)
            {
                Log("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Uses a 24-hour timestamp, unlike the sheet names. Any I/O failure is swallowed, so
        /// calling Log never throws and it is safe inside catch blocks.
        /// </summary>
        static void Log(string message)
        {
            try
            {
                File.AppendAllText(logFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message + Environment.NewLine);
            }
            catch { }
        }
        static void googlesheetdataupdate()
        {
            try
            {
                DataTable dt = new DataTable();



                using (StringWriter errorMsg = new StringWriter())
                {
                    // "set dateformat dmy" makes the server read the literal date in the WHERE
                    // clause as day-month-year. Each derived table is grouped by the simulation
                    // key, so it joins at most one row per simulation. Counts are split by the
                    // item's Status name, with 'ih' and 'COMPONENT' both counted as IH. Missing
                    // aggregates from left joins become 0 through isnull. For sheet issues, the
                    // amount uses the GRN rate and falls back to irate when that rate is null or
                    // 0. For example, issue qty 10 with GRN rate 0 and irate 12 gives 120.
                    // totalsalesitem and totalsalesqty are constant 0. totalsalesamt is converted
                    // to numeric(18,0), so it is rounded to whole units.
                    string sQuery = " set dateformat dmy\r\n                select smno,smdate,p.PName as Customer,totalproduct,totalprodqty,IHitems,STRitems,BOGitems,BOFitems,isnull(IHissue,0) as IHissue,isnull(strissue,0) as STRissue,\r\n                isnull(bogissue,0) as BOGissue,isnull(bofissue,0) as BOFissue,ISNULL(Powderissue,0) as Powderissue,convert(decimal(18,2),ISNULL(Powdercost,0)) as Powdercost,\r\n                isnull(sheetitem,0) as sheetissueitem,isnull(totalsheetqty,0) as Sheetissueqty,convert(decimal(18,2),ISNULL(totalsheetissueamt,0)) as totalsheetissueamt,\r\n                isnull(bendqty,0) as bendqty,isnull(noofbend,0) as noofbend,\r\n                convert(decimal(18,2),isnull(totalbendamt,0)) as totalbendamt,isnull(assmblyqty,0) as assmblyqty,\r\n                convert(decimal(18,2),isnull(totalassemblyamt,0)) as totalassemblyamt,isnull(weldqty,0) as weldqty,\r\n                convert(decimal(18,2),isnull(totalweldamt,0)) as totalweldamt,0 AS totalsalesitem,0 AS totalsalesqty,totalsalesamt\r\n                from simulationm sm\r\n                left outer join (select count(productid) as totalproduct,sum(qty) as totalprodqty,smid,max(planid) as planid from simulationt group by smid) st on sm.smid = st.smid\r\n                left outer join (select max(soid) as soid,PLId from PlanningT group by plid) pt on pt.PLId = st.planid\r\n                left outer join MktSalesOrderM mkt on mkt.SOId = pt.soid\r\n                LEFT OUTER JOIN ( select convert(numeric(18, 0),sum(st.qty * mktt.rate)) as totalsalesamt  ,st.smid\r\nfrom simulationt st \r\nleft outer join Planningt pt on st.productid = pt.ProductId and st.planid = pt.plid  \r\nleft outer join (select ItemId,SOId ,max(rate) as rate from  MktSalesOrderT mktt group by ItemId,SOId) mktt on mktt.ItemId= pt.ProductId and mktt.SOId = pt.soid \r\ngroup by   st.smid ) MKTT ON MKTT.smid = SM.smid\r\n                left outer join Party p on p.PartyId = mkt.OrderingPartyId\r\n                left outer join (select isnull(sum(IHitems),0) as IHitems,isnull(sum(stritems),0) as stritems,isnull(sum(bogitems),0) as bogitems,isnull(sum(bofitems),0) as bofitems,smid \r\n\t\t\t\tfrom (\tselect case when (SName = 'ih' or SName='COMPONENT') then COUNT(sb.itemid) else 0 end as IHitems,\r\n\t\t\t\t\t\tcase when SName = 'str' then COUNT(sb.itemid) else 0 end as stritems,\r\n\t\t\t\t\t\tcase when SName = 'bog' then COUNT(sb.itemid) else 0 end as bogitems,\r\n\t\t\t\t\t\tcase when SName = 'bof' then COUNT(sb.itemid) else 0 end as bofitems,smid\r\n\t\t\t\t\t\t\tfrom simulationb sb \r\n\t\t\t\t\t\t\tleft outer join item i on i.ItemId = sb.itemid\r\n\t\t\t\t\t\t\tleft outer join Status s on s.StId = i.StatusId\r\n\t\t\t\t\t\t\tgroup by SName,smid)a group by smid )sb on sb.smid = sm.smid\r\n\r\n                left outer join (\r\n                    select isnull(sum(IHitems),0) as IHissue,isnull(sum(stritems),0) as strissue,isnull(sum(bogitems),0) as bogissue,isnull(sum(bofitems),0) as bofissue,\r\n\t\t\t\t\tisnull(sum(Powderitems),0) as Powderissue,smid ,isnull(sum(Powdercost),0) as Powdercost\r\n\t\t\t\t    from (\r\n                        select case when (SName = 'ih' or SName='COMPONENT') then COUNT(it.itemid) else 0 end as IHitems,\r\n\t\t\t\t\t\tcase when SName = 'str' then COUNT(it.itemid) else 0 end as stritems,\r\n\t\t\t\t\t\tcase when SName = 'bog' then COUNT(it.itemid) else 0 end as bogitems,\r\n\t\t\t\t\t\tcase when SName = 'bof' then COUNT(it.itemid) else 0 end as bofitems,\r\n\t\t\t\t\t\tcase when SName = 'POWDER' then COUNT(it.itemid) else 0 end as Powderitems,\r\n\t\t\t\t\t\tcase when SName = 'POWDER' then sum(gt.rate*it.issueqty) else 0 end as Powdercost,smid\r\n\t\t\t\t\t\t\tfrom InvIssueT it \r\n\t\t\t\t\t\t\tleft outer join item i on i.ItemId = it.itemid\r\n\t\t\t\t\t\t\tleft outer join Status s on s.StId = i.StatusId\r\n\t\t\t\t\t\t\tleft outer join \r\n                            (\r\n                            select rate,ItemId,GrnId from InvGrNT\r\n                            ) gt on gt.GrnId = it.grnno and it.ItemId = gt.ItemId group by SName,smid\r\n                            )a group by smid \r\n                          ) it on it.smid = sm.smid\r\n                left outer join (select sum(bendqty) as bendqty,SUM(noofbend) as noofbend,sum(totalamt) as totalbendamt,simid from (\r\n\t\t\t\tselect (qty) as bendqty,(noofbend) as noofbend,simid,(pc.Qty * noofbend) * (pc.rate) as totalamt from grnprocess gp\r\n\t\t\t\tleft outer join ProcessCompleted pc on pc.grnpid = gp.grnpid\r\n\t\t\t\tleft outer join process p on p.PId = gp.processid\r\n\t\t\t\twhere mpid in (4))a\r\n\t\t\t\tgroup by simid) gp on gp.simid = sm.smid\r\n                left outer join (select sum(assmblyqty) as assmblyqty,sum(totalamt) as totalassemblyamt,simid from (\r\n\t\t\t\tselect (qty) as assmblyqty,(noofbend) as noofbend,simid,(pc.Qty * noofbend) * (pc.rate) as totalamt from grnprocess gp\r\n\t\t\t\tleft outer join ProcessCompleted pc on pc.grnpid = gp.grnpid\r\n\t\t\t\tleft outer join process p on p.PId = gp.processid\r\n\t\t\t\twhere PId in (65))a\r\n\t\t\t\tgroup by simid) gpassembly on gpassembly.simid = sm.smid\r\n                left outer join (select sum(weldqty) as weldqty,sum(totalamt) as totalweldamt,simid from (\r\n\t\t\t\tselect (qty) as weldqty,simid,(pc.Qty *pc.rate) as totalamt from ProcessCompleted pc\t\t\t\t\r\n\t\t\t\tleft outer join process p on p.PId = pc.processid\r\n\t\t\t\twhere mpid in (5))a\r\n\t\t\t\tgroup by simid) gpweld on gpweld.simid = sm.smid\r\n                left outer join (select count(t.ItemId) as sheetitem,sum(issueqty) as totalsheetqty,smid\t,sum(Amount) as totalsheetissueamt\t\t\r\n\t\t\t\tfrom InvIssueT t \r\n\t\t\t\t\tleft outer join InvIssueM m on m.IMId = t.IMId\r\n\t\t\t\t\tleft outer join item i on i.ItemId = t.ItemId \r\n\t\t\t\t\tleft outer join (select It.IssueQty *case when (isnull(grnt.rate,0)) = 0 then \r\n\t\t\t\t\t\t\t\t\tit.irate else (isnull(grnt.rate,0)) end as Amount,ITId\tfrom InvIssueT it \r\n\t\t\t\t\t\t\t\t\t\tleft outer join (select distinct grnid,itemid,rate from  invgrnt) grnt on it.itemid=grnt.itemid and it.grnno=grnt.grnid) grnrate\r\n\t\t\t\t\t\t\t\t\t\ton grnrate.ITId = t.ITId\r\n\t\t\t\t\tleft outer join (select distinct grnid,itemid,rate from  invgrnt) grnt on t.itemid=grnt.itemid and t.grnno=grnt.grnid\r\n\t\t\t\t\twhere i.SGrId in ( select  sgrid from RSGroup where GrId= 2) And m.StoreId= 4 group by smid) sheetissue on sheetissue.smid = sm.smid\t\r\n                    where CONVERT(date,smdate) >= '01/04/2026'\t\t\t\t\t\r\n\t\t\t\t\t\t\torder by sm.smno,convert(date,smdate)\t\t\t\t\t";

                    using (SqlConnection conn = new SqlConnection(connStr))
                    {
                        using (SqlCommand cmd = new SqlCommand(sQuery, conn))
                        {
                            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                            {
                                // CommandTimeout is in seconds (500 here against the default of
                                // 30) and must be set before Fill runs the command.
                                cmd.CommandTimeout = 500;
                                // Because the connection is opened explicitly, Fill leaves it
                                // open; the enclosing using closes it.
                                conn.Open();
                                da.Fill(dt);
                            }
                        }
                    }

                    // Convert DataTable → Google Sheet rows
                    var rowsData = new List<IList<object>>();

                    // The value order here must match the header list below column for column. A
                    // name that differs from a query alias makes the DataRow indexer throw, which
                    // aborts the whole export.
                    foreach (DataRow row in dt.Rows)
                    {
                        // The 28 values per row run past column Z to AB.
                        rowsData.Add(new List<object>
                    {
			row["smno"],
                        row["smdate"],
                        row["Customer"],
                        row["totalproduct"],
                        row["totalprodqty"],
                        row["IHitems"],
                        row["STRitems"],
                        row["BOGitems"],
                        row["BOFitems"],
                        row["IHissue"],
                        row["STRissue"],
                        row["BOGissue"],
                        row["BOFissue"],
                        row["Powderissue"],
                        row["Powdercost"],
                        row["sheetissueitem"],
                        row["Sheetissueqty"],
                        row["totalsheetissueamt"],
                        row["bendqty"],
                        row["noofbend"],
                        row["totalbendamt"],
                        row["assmblyqty"],
                        row["totalassemblyamt"],
                        row["weldqty"],
                        row["totalweldamt"],
			row["totalsalesitem"],
			row["totalsalesqty"],
                        row["totalsalesamt"],                       
                    });
                    }
                    // Define headers
                    var headers = new List<object>
                {
                    "smno","smdate", "Customer","totalproduct","totalprodqty","IHitems","STRitems","BOGitems","BOFitems",
		"IHissue","STRissue","BOGissue","BOFissue","Powderissue","Powdercost",
		"sheetissueitem","Sheetissueqty","totalsheetissueamt","bendqty","noofbend","totalbendamt",
		"assmblyqty","totalassemblyamt","weldqty","totalweldamt","totalsalesitem","totalsalesqty","totalsalesamt"
                };

                    // 1. Ensure sheet exists
                    CreateSheetIfNotExists(tempsheetName);

                    // 2. Add headers only if not present
                    AddHeadersIfMissing(tempsheetName, headers);

                    // 3. Format header (Freeze + Bold)
                    FormatHeaderRow(tempsheetName);

                    // 4 Append rows
                    AppendRowsToSheet(rowsData);

                    // Reset drops both rows and columns of the table.
                    dt.Reset();
                }

            }
            catch (Exception ex)
            {
                Log("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// The title check is case-insensitive and requires fetching the full spreadsheet metadata
        /// on each call.
        /// </summary>
        static void CreateSheetIfNotExists(string sheetName)
        {
            string spreadsheetId = "YOUR_SPREADSHEET_ID";
            using var service = GetGoogleSheetService();

            var spreadsheet = service.Spreadsheets.Get(spreadsheetId).Execute();
            bool exists = spreadsheet.Sheets.Any(s =>
                s.Properties.Title.Equals(sheetName, StringComparison.OrdinalIgnoreCase));

            // The check comes first because an AddSheet request for a title that already exists is
            // rejected by the API, which would fail the whole batch.
            if (exists)
                return;

            var addSheetRequest = new AddSheetRequest()
            {
                Properties = new SheetProperties()
                {
                    Title = sheetName
                }
            };

            var body = new BatchUpdateSpreadsheetRequest()
            {
                Requests = new List<Request>()
        {
            new Request { AddSheet = addSheetRequest }
        }
            };

            // The new tab is added to the spreadsheet using only the title supplied here.
            service.Spreadsheets.BatchUpdate(body, spreadsheetId).Execute();
        }
        /// <summary>
        /// Writes the headers only when row 1 is completely empty. A row 1 that already holds
        /// anything, even different text, is left unchanged.
        /// </summary>
        static void AddHeadersIfMissing(string sheetName, IList<object> headers)
        {
            string spreadsheetId = "YOUR_SPREADSHEET_ID";
            using var service = GetGoogleSheetService();

            // The tab name is wrapped in single quotes because it contains spaces, slashes and a
            // colon, which A1 notation only accepts inside quotes.
            string range = $"'{sheetName}'!A1:Z1";
            var response = service.Spreadsheets.Values.Get(spreadsheetId, range).Execute();

            // The API omits Values when the requested range has no data, so both the null and the
            // empty cases mean "no header yet".
            if (response.Values == null || response.Values.Count == 0)
            {
                var valueRange = new ValueRange()
                {
                    Values = new List<IList<object>> { headers }
                };

                // Starting at A1, the update writes the list across row 1, extending past Z for
                // the 28 headers.
                var updateRequest = service.Spreadsheets.Values.Update(valueRange, spreadsheetId, $"'{sheetName}'!A1");
                // RAW stores each value as given instead of parsing it as if typed by a user.
                updateRequest.ValueInputOption =
                    SpreadsheetsResource.ValuesResource.UpdateRequest.ValueInputOptionEnum.RAW;

                updateRequest.Execute();
            }
        }

        /// <summary>
        /// Matches the title case-sensitively, unlike the create and delete helpers, and returns
        /// silently when no tab matches exactly. Running it again on a tab that is already
        /// formatted reapplies the same settings.
        /// </summary>
        static void FormatHeaderRow(string sheetName)
        {
            string spreadsheetId = "YOUR_SPREADSHEET_ID";
            using var service = GetGoogleSheetService();

            var spreadsheet = service.Spreadsheets.Get(spreadsheetId).Execute();
            var sheet = spreadsheet.Sheets.FirstOrDefault(s => s.Properties.Title == sheetName);

            if (sheet == null) return;

            // Sheets needs the numeric sheet id rather than the title for grid-level requests;
            // .Value throws if the id is absent.
            int sheetId = sheet.Properties.SheetId.Value;

            // Each request's Fields mask limits the change to frozenRowCount or bold text, so
            // other properties and formats of the tab are left untouched.
            var requests = new List<Request>();

            // Freeze row 1
            requests.Add(new Request
            {
                UpdateSheetProperties = new UpdateSheetPropertiesRequest
                {
                    Properties = new SheetProperties
                    {
                        SheetId = sheetId,
                        GridProperties = new GridProperties { FrozenRowCount = 1 }
                    },
                    Fields = "gridProperties.frozenRowCount"
                }
            });

            // Bold header
            requests.Add(new Request
            {
                RepeatCell = new RepeatCellRequest
                {
                    Range = new GridRange
                    {
                        SheetId = sheetId,
                        StartRowIndex = 0,
                        EndRowIndex = 1
                    },
                    Cell = new CellData
                    {
                        UserEnteredFormat = new CellFormat
                        {
                            TextFormat = new TextFormat { Bold = true }
                        }
                    },
                    Fields = "userEnteredFormat.textFormat.bold"
                }
            });

            // Both requests go in one batchUpdate, which the API applies together or not at all.
            var body = new BatchUpdateSpreadsheetRequest { Requests = requests };
            service.Spreadsheets.BatchUpdate(body, spreadsheetId).Execute();
        }

        /// <summary>
        /// Reads the key file twice: once as text for the check below, then as a stream for the
        /// credential. A new service is built on every call, and each caller disposes it through
        /// its own using.
        /// </summary>
        static SheetsService GetGoogleSheetService()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "briraria-e2fe549208b1.json");

            string jsonContent = File.ReadAllText(path, System.Text.Encoding.UTF8);

            // Throws unless the file text contains a backslash followed by "n" somewhere. The
            // exception reaches the caller's catch and is logged there.
            if (!jsonContent.Contains("\\n"))
            {
                throw new Exception("PRIVATE KEY MUST CONTAIN \\n, NOT REAL NEWLINES");
            }

            GoogleCredential credential;

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // The Spreadsheets scope grants read and write access, which the create, update,
                // append and delete calls in this class require.
                credential = GoogleCredential.FromStream(stream)
                    .CreateScoped(SheetsService.Scope.Spreadsheets);
            }

            // BaseUri comes from the SheetsBaseUri app setting, so the endpoint can be changed
            // without rebuilding.
            return new SheetsService(new Google.Apis.Services.BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                BaseUri = ConfigurationManager.AppSettings["SheetsBaseUri"],
                ApplicationName = "MyWebFormsApp"
            });
        }

        /// <summary>
        /// Matches the title case-insensitively and returns quietly when no tab matches, so calling
        /// it for a tab that never existed is harmless.
        /// </summary>
        static void DeleteSheetIfExists(string sheetName)
        {
            string spreadsheetId = "YOUR_SPREADSHEET_ID";
            using var service = GetGoogleSheetService();

            // Get all sheets in spreadsheet
            var spreadsheet = service.Spreadsheets.Get(spreadsheetId).Execute();

            var sheet = spreadsheet.Sheets
                .FirstOrDefault(s => s.Properties.Title.Equals(sheetName, StringComparison.OrdinalIgnoreCase));

            if (sheet == null)
                return; // Already deleted or not found

            // Deletion takes the numeric sheet id, so the title is first resolved to its id
            // through the metadata fetched above.
            int sheetId = sheet.Properties.SheetId.Value;

            var deleteRequest = new DeleteSheetRequest
            {
                SheetId = sheetId
            };

            var body = new BatchUpdateSpreadsheetRequest
            {
                Requests = new List<Request>
                {
                    new Request { DeleteSheet = deleteRequest }
                }
            };

            // The request deletes the tab along with all its data.
            service.Spreadsheets.BatchUpdate(body, spreadsheetId).Execute();
        }

        /// <summary>
        /// Always writes to tempsheetName. Running twice in the same hour slot appends the same
        /// rows again below the existing ones.
        /// </summary>
        static void AppendRowsToSheet(List<IList<object>> rowsData)
        {
            string spreadsheetId = "YOUR_SPREADSHEET_ID";
            // With a whole-column range, the append locates the existing table and writes after
            // its last row, so data lands below the header row.
            string range = "'" + tempsheetName + "'!A:Z";

            using var service = GetGoogleSheetService();

            var valueRange = new ValueRange();

            valueRange.Values = rowsData;

            var appendRequest = service.Spreadsheets.Values.Append(valueRange, spreadsheetId, range);
            // RAW keeps values exactly as produced by the query, so numbers and dates are not
            // reinterpreted by the sheet.
            appendRequest.ValueInputOption =
                SpreadsheetsResource.ValuesResource.AppendRequest.ValueInputOptionEnum.RAW;

            appendRequest.Execute();
        }

    }

}
