/*
 * Boots the web host. Before building, it turns the batch-import template directory setting into
 * an absolute path and registers the ABP module tree and JWT bearer validation. After building, it
 * initializes ABP, hands the Default connection string and two assemblies to
 * SugarSchema.CreateTables, and seeds the admin user. Last it chooses a picture folder, serves it
 * under /picture, and adds authentication, authorization and controllers before running.
 */
using System.Text;
using FoodLabeling.Application;
using FoodLabeling.Host;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.FileProviders;
using Microsoft.IdentityModel.Tokens;
using SqlSugar.Sqlite;
using Volo.Abp;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.Rbac.Domain.Shared.Options;
using Yi.Framework.SqlSugarCore.Abstractions;

var builder = WebApplication.CreateBuilder(args);
const string importDirKey = "FoodLabeling:BatchImport:TemplateDirectory";
// When the setting is missing, Path.Combine with an empty second part returns the content root
// itself, so the key then holds the content root path.
builder.Configuration[importDirKey] = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration[importDirKey] ?? "");

var abp = builder.Services.AddApplication<FoodLabelingHostModule>();
var jwt = builder.Configuration.GetSection("JwtOptions").Get<JwtOptions>()!;
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
{
    // Keeps claim names as they appear in the token instead of mapping them to the longer .NET
    // claim type URIs.
    o.MapInboundClaims = false;
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = jwt.Issuer,
        ValidAudience = jwt.Audience,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.SecurityKey))
    };
});

var app = builder.Build();
abp.Initialize(app.Services);
SugarSchema.CreateTables(builder.Configuration.GetConnectionString("Default")!,
    [typeof(FoodLabelingApplicationModule).Assembly, typeof(UserAggregateRoot).Assembly]);

// The reports' administrator: ReportsAppService shows every user's print tasks to the user named admin.
using (var scope = app.Services.CreateScope())
{
    var users = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<UserAggregateRoot, Guid>>();
    var adminId = Guid.Parse("515463a6-6d36-d3b2-2932-3a1d794ee709");
    // Inserts only when the fixed id is absent, so restarts keep the stored admin and its password
    // even if the configured password later changes.
    if (!await users.IsAnyAsync(x => x.Id == adminId))
    {
        var admin = new UserAggregateRoot { Id = adminId, UserName = "admin", State = true };
        admin.EncryPassword.Password = builder.Configuration["FoodLabeling:AdminPassword"]!;
        admin.BuildPassword();
        await users.InsertAsync(admin);
    }
}

// PictureAppService writes to the server folder when it exists, else under the content root.
const string serverPictureRoot = "/www/wwwroot/FoodLabelingManagementUs/picture";
var pictureRoot = Directory.Exists(serverPictureRoot)
    ? serverPictureRoot
    : Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "wwwroot", "FoodLabelingManagementUs", "picture")).FullName;
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(pictureRoot), RequestPath = "/picture" });
// Authentication must run before authorization so that authorization sees the user read from the
// bearer token.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program;
