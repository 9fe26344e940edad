using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Server.Data;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

var builder = WebApplication.CreateBuilder(args);
var dataDirectory = builder.Configuration["CyveTor:DataDirectory"] ?? Path.Combine(builder.Environment.ContentRootPath, "App_Data");

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterInstance(new JsonFileStore(dataDirectory));
    container.Register(c => new GlobalAppSettings(c.Resolve<JsonFileStore>(), c.Resolve<IMultitenancySettings>(),
        Path.Combine(builder.Environment.ContentRootPath, "DefaultSettings.json"))).SingleInstance();
    container.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
    container.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
    container.RegisterType<TeamDatabase>().SingleInstance();
    container.RegisterType<ServerRoleDatabase>().SingleInstance();
    container.RegisterType<PasswordHasher>().SingleInstance();
    container.RegisterType<AdministratorSetup>();
    container.RegisterType<UserService>().As<IUserService>().SingleInstance();
    container.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    container.RegisterType<TokenGenerator>().SingleInstance();
    container.RegisterType<LeaveService>().SingleInstance();
    container.RegisterType<LeaveTypeDatabase>().SingleInstance();
    container.RegisterType<AnnualLeaveDatabase>().SingleInstance();
    container.RegisterType<NotificationService>().SingleInstance();
    container.RegisterType<TagCombinationListDatabase>().SingleInstance();
    container.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
    container.RegisterType<UserAccessor>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
    container.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
    container.RegisterType<RequestTypeCache>().SingleInstance();
    container.RegisterType<Mediator>().As<IMediator>().InstancePerLifetimeScope();
    container.RegisterModule<ServicesModule>();
    container.RegisterModule<ServiceRegistrationModule>();
    container.RegisterModule<MyTimelinesModule>();
    container.RegisterProductivityAndCategories();
    container.RegisterUiHandlers();
    container.Register(_ => new TranslationService(Path.Combine(builder.Environment.ContentRootPath, "Translations")))
        .AsSelf().As<ITranslation>().SingleInstance();
    container.RegisterType<LanguagesEnumerator>().SingleInstance();
    container.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().SingleInstance();
    container.RegisterType<ServerTagTimelineService>().SingleInstance();
    container.RegisterType<TagImportService>().SingleInstance();
    container.RegisterType<TimelineLockService>().SingleInstance();
    container.RegisterType<ErrorHelper>().SingleInstance();
    container.RegisterAssemblyTypes(typeof(Program).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>)).InstancePerLifetimeScope();
});

builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers(options => options.Filters.Add<ExceptionFilter>()).AddNewtonsoftJson();
builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();

var app = builder.Build();
ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("CyveTor");
CipherKeys.Load(app.Services.GetRequiredService<JsonFileStore>());
await app.Services.GetRequiredService<AdministratorSetup>().EnsureAdministratorAsync(CancellationToken.None);

app.UseRouting();
app.UseAuthentication();
app.UseUi();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program;
