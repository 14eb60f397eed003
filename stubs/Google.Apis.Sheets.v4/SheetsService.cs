// Replacement for the Google.Apis.Sheets.v4 client library, which NuGet does not serve here. It holds
// only what src/Program.cs calls, and speaks the Sheets v4 REST API through the Google.Apis core.
using Google.Apis.Discovery;
using Google.Apis.Json;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Util;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Sheets.v4;

public class SheetsService : BaseClientService
{
    public static class Scope
    {
        public const string Spreadsheets = "https://www.googleapis.com/auth/spreadsheets";
    }

    public SheetsService(Initializer initializer) : base(WithCamelCase(initializer))
    {
        Spreadsheets = new SpreadsheetsResource(this);
    }

    // The API names its JSON fields in camelCase; the core's default serializer keeps the C# names.
    static Initializer WithCamelCase(Initializer initializer)
    {
        var settings = NewtonsoftJsonSerializer.CreateDefaultSettings();
        settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
        initializer.Serializer = new NewtonsoftJsonSerializer(settings);
        return initializer;
    }

    public SpreadsheetsResource Spreadsheets { get; }
    public override string Name => "sheets";
    public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://sheets.googleapis.com/");
    public override string BasePath => "";
    public override string BatchUri => BaseUri + "batch";
    public override string BatchPath => "batch";
    public override IList<string> Features => [];
}

public class SpreadsheetsResource(IClientService service)
{
    const string Path = "v4/spreadsheets/{spreadsheetId}";

    public ValuesResource Values { get; } = new ValuesResource(service);

    public SheetsRequest<Spreadsheet> Get(string spreadsheetId) => new(service, "GET", Path, spreadsheetId, null, null);

    public SheetsRequest<object> BatchUpdate(BatchUpdateSpreadsheetRequest body, string spreadsheetId) =>
        new(service, "POST", Path + ":batchUpdate", spreadsheetId, null, body);

    public class ValuesResource(IClientService service)
    {
        const string ValuesPath = Path + "/values/{range}";

        public SheetsRequest<ValueRange> Get(string spreadsheetId, string range) => new(service, "GET", ValuesPath, spreadsheetId, range, null);

        public UpdateRequest Update(ValueRange body, string spreadsheetId, string range) =>
            new(service, "PUT", ValuesPath, spreadsheetId, range, body);

        public AppendRequest Append(ValueRange body, string spreadsheetId, string range) =>
            new(service, "POST", ValuesPath + ":append", spreadsheetId, range, body);

        public class UpdateRequest(IClientService service, string method, string path, string spreadsheetId, string range, object body)
            : ValueInputRequest(service, method, path, spreadsheetId, range, body);

        public class AppendRequest(IClientService service, string method, string path, string spreadsheetId, string range, object body)
            : ValueInputRequest(service, method, path, spreadsheetId, range, body);
    }
}

public class ValueInputRequest(IClientService service, string method, string path, string spreadsheetId, string range, object body)
    : SheetsRequest<object>(service, method, path, spreadsheetId, range, body)
{
    public enum ValueInputOptionEnum { RAW }

    [RequestParameter("valueInputOption", RequestParameterType.Query)]
    public ValueInputOptionEnum? ValueInputOption { get; set; }
}

public class SheetsRequest<TResponse> : ClientServiceRequest<TResponse>
{
    readonly string method, path;
    readonly object body;

    public SheetsRequest(IClientService service, string method, string path, string spreadsheetId, string range, object body)
        : base(service)
    {
        (this.method, this.path, this.body, SpreadsheetId, Range) = (method, path, body, spreadsheetId, range);
        InitParameters();
        RequestParameters.Add("spreadsheetId", new Parameter { Name = "spreadsheetId", IsRequired = true, ParameterType = "path" });
        RequestParameters.Add("range", new Parameter { Name = "range", ParameterType = "path" });
        RequestParameters.Add("valueInputOption", new Parameter { Name = "valueInputOption", ParameterType = "query" });
    }

    [RequestParameter("spreadsheetId", RequestParameterType.Path)]
    public string SpreadsheetId { get; }

    [RequestParameter("range", RequestParameterType.Path)]
    public string Range { get; }

    public override string MethodName => path;
    public override string HttpMethod => method;
    public override string RestPath => path;
    protected override object GetBody() => body;
}
