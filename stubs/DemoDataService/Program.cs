// Stand-in for the demo-data web service (https://demodata.example/) that DataModelRepository and DataRepository call:
// users and data models kept in memory, addresses from addresses.json beside it.
// Start: dotnet run --project stubs/DemoDataService -- --urls http://127.0.0.1:5000
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null); // PascalCase, as the Web API client writes
var app = builder.Build();

var users = new ConcurrentDictionary<string, string>();
var models = new ConcurrentDictionary<int, DataModel>();
var lastId = 0;
var addresses = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "addresses.json")),
    new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });

// The user named by the request's Basic authorization, when the password is right; otherwise null.
string User(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ")) return null;
    var pair = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
    return pair.Length == 2 && users.TryGetValue(pair[0], out var password) && password == pair[1] ? pair[0] : null;
}

// Runs change on the user's own model with that id and answers what it returns.
IResult Own(HttpRequest request, int id, Func<DataModel, object> change)
{
    var user = User(request);
    if (user == null) return Results.Unauthorized();
    return models.TryGetValue(id, out var model) && model.Owner == user ? Results.Ok(change(model)) : Results.NotFound();
}

app.MapGet("api/login", (HttpRequest request) => new ApiResult { Authenticated = User(request) != null });
app.MapPost("api/register", (RegisterModel register) => users.TryAdd(register.Username, register.Password)
    ? new ApiResult { Authenticated = true }
    : new ApiResult { Errors = { $"The name {register.Username} is already taken." } });
app.MapGet("api/demodata", (HttpRequest request) => User(request) is string user
    ? Results.Ok(models.Values.Where(m => m.Owner == user).OrderBy(m => m.Id)) : Results.Unauthorized());
app.MapGet("api/shareddemodata", (HttpRequest request) => User(request) != null
    ? Results.Ok(models.Values.Where(m => m.IsShared).OrderBy(m => m.Id)) : Results.Unauthorized());
app.MapPost("api/demodata", (HttpRequest request, DataModel model) =>
{
    var user = User(request);
    if (user == null) return Results.Unauthorized();
    model.Owner = user;
    model.Id = Interlocked.Increment(ref lastId);
    model.IsShared = false;
    models[model.Id] = model;
    return Results.Ok(model);
});
app.MapPut("api/demodata/{id}", (HttpRequest request, int id, DataModel update) => Own(request, id, m =>
{
    (m.Name, m.Content, m.DataUrl) = (update.Name, update.Content, update.DataUrl);
    return m;
}));
app.MapDelete("api/demodata/{id}", (HttpRequest request, int id) => Own(request, id, m => new ApiResult { Result = models.TryRemove(id, out _) }));
app.MapPost("api/share/{id}", (HttpRequest request, int id) => Own(request, id, m => new ApiResult { Result = m.IsShared = true }));
app.MapPost("api/unshare/{id}", (HttpRequest request, int id) => Own(request, id, m => new ApiResult { Result = m.IsShared = false }));
app.MapPost("api/action", (HttpRequest request, [FromBody] string action) => User(request) != null
    ? Results.Ok(new ApiResult { Result = true }) : Results.Unauthorized());
app.MapGet("api/addresses", () => addresses);

app.Run();

class ApiResult
{
    public bool Authenticated { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
    public bool Result { get; set; }
}

class RegisterModel
{
    public string Username { get; set; }
    public string Password { get; set; }
}

class DataModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Content { get; set; }
    public string DataUrl { get; set; }
    public bool IsShared { get; set; }
    [JsonIgnore] public string Owner { get; set; }
}
