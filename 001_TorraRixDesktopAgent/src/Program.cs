/*
 * Starts the desktop agent as an ASP.NET Core web host that serves an API, live notifications and
 * a single-page UI. Main first installs crash handlers that append to crash.log beside the
 * executable, then raises the thread-pool minimums, then binds the "Settings" section to one
 * AppSettings object that the registrations below read. It registers the services as singletons
 * and as typed HttpClients whose base address is LoginUrl or ServiceUrl and whose primary handler
 * comes from CreateBackendHandler. It then builds the request pipeline and runs it. Outside
 * Development it listens on HostUrl and exits with code 3 if another process already holds that
 * address.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Cloud;
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Desktop.Agent;
using TorraRix.Desktop.Agent.Hubs;
using TorraRix.Desktop.Agent.Services.Backend;
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Log;
using TorraRix.Security.Cryptography;
using TorraRix.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

public class Program
{
    private static void Main(string[] args)
    {
        // Runs for exceptions that no code caught. If the thrown object is not an Exception, ex is
        // null and the record shows no exception text. Only IOException and
        // UnauthorizedAccessException from the file append are swallowed, and the console copy is
        // written whether or not the append worked.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UNHANDLED EXCEPTION (IsTerminating: {e.IsTerminating}):\n{ex}\n\n";
            try { System.IO.File.AppendAllText(path, line); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            Console.Error.WriteLine(line);
        };
        // Logs faulted tasks whose exceptions nobody read, using the same crash.log format.
        // SetObserved marks the exception as handled, so the runtime does not escalate it.
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UNOBSERVED TASK EXCEPTION:\n{e.Exception}\n\n";
            try { System.IO.File.AppendAllText(path, line); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            Console.Error.WriteLine(line);
            e.SetObserved();
        };
        // Raise ThreadPool minimum threads to avoid thread starvation when many
        // concurrent async I/O operations (WebSocket streams, DB, HTTP clients)
        // compete for pool threads.
        int minThreads = Math.Max(Environment.ProcessorCount * 4, 32);
        // Worked example: with 4 cores the value is Math.Max(16, 32) = 32, and with 16 cores it is
        // 64. The same minimum is used for worker threads and for I/O completion threads.
        ThreadPool.SetMinThreads(minThreads, minThreads);
        var builder = WebApplication.CreateBuilder(args);

        // Get returns null when the "Settings" section is missing. The reads of appSettings
        // members below therefore need this section to exist.
        var appSettings = builder.Configuration.GetSection("Settings").Get<AppSettings>();
        var p2pSignalingUrl = builder.Configuration["FastrP2P:SignalingUrl"];
        if (!string.IsNullOrEmpty(p2pSignalingUrl))
        {
            // This is a static default and it is set before any service is built, so providers
            // created later see it. A missing or empty key leaves the existing default in place.
            LocalHttpProviderService.DefaultSignalingUrl = p2pSignalingUrl;
        }
        // This exact instance is registered. The lambdas below close over the same object, so
        // values read here and values resolved from DI always agree.
        builder.Services.AddSingleton<IAppSettings>(appSettings);
        builder.Services.AddSingleton<IDesktopAgentApp, DesktopAgentApp>();
        builder.Services.AddSingleton<IBackupReportService, BackupReportService>();
        builder.Services.AddSingleton<IDriveReportService, DriveReportService>();
        builder.Services.AddSingleton<ICloudAccountReportService, CloudAccountReportService>();
        builder.Services.AddSingleton<IAuthenticationService, AuthenticationService>();
        builder.Services.AddSingleton<ICloudService, CloudService>();
        builder.Services.AddSingleton<IFastrService, FastrService>();
        builder.Services.AddSingleton<IApiTokenService, ApiTokenService>();
        builder.Services.AddSingleton<IDesktopTransferService, DesktopTransferService>();
        builder.Services.AddSingleton<IDesktopTransferHistoryService, DesktopTransferHistoryService>();
        builder.Services.AddSingleton<IDesktopFastrSettingsService, DesktopFastrSettingsService>();
        builder.Services.AddSingleton<ICloudProviderFactory, CloudProviderFactory>();
        // Each AddSingleton<TService, TImpl> call gets its own singleton. These two interfaces
        // therefore resolve to two separate CloudProviderFactory objects.
        builder.Services.AddSingleton<ICloudProviderTransferFactory, CloudProviderFactory>();
        builder.Services.AddSingleton<ICloudBackupServiceFactory, CloudBackupServiceFactory>();
        builder.Services.AddSingleton<ICloudDriveServiceFactory, CloudDriveServiceFactory>();
        builder.Services.AddSingleton<INFSClientServiceFactory, NFSClientServiceFactory>();
        builder.Services.AddSingleton<ISMBClientServiceFactory, SMBClientServiceFactory>();
        builder.Services.AddSingleton<ICloudDriveOsServiceFactory, CloudDriveOsServiceFactory>();
        builder.Services.AddSingleton<INFSClientOSServiceFactory, NFSClientOSServiceFactory>();
        builder.Services.AddSingleton<ISMBClientOSServiceFactory, SMBClientOSServiceFactory>();
        builder.Services.AddSingleton<IUserService, UserService>();
        builder.Services.AddSingleton<IAccountLogSettingService, AccountLogSettingService>();
        builder.Services.AddSingleton<IBillingService, BillingService>();
        builder.Services.AddSingleton<IAdSignalDesktopService, AdSignalDesktopService>();
        builder.Services.AddSingleton<IProjectService, ProjectService>();
        builder.Services.AddSingleton<IAgentCloudAccountService, AgentCloudAccountService>();
        builder.Services.AddSingleton<ISharedCloudDriveService, SharedCloudDriveService>();
        builder.Services.AddSingleton<IUserGroupService, UserGroupService>();
        builder.Services.AddSingleton<ISSOService, SSOService>();
        builder.Services.AddSingleton<IStorageService, StorageService>();
        builder.Services.AddSingleton<IUserPermissionService, UserPermissionService>();
        // The factory runs when the service is first resolved. It takes the notification group
        // from the container and passes the app version and the Windows and Mac update URLs
        // straight from settings.
        builder.Services.AddSingleton<IAppUpdaterService>(sp => new AppUpdaterService(
            sp.GetRequiredService<IWebSocketGroup<Notification>>(),
            appSettings.AppVersion,
            appSettings.WindowsUpdateUrl,
            appSettings.MacUpdateUrl,
            appSettings.MacUpdateUrlArm64,
            appSettings.MacUpdateUrlX64,
            sp.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()));
        builder.Services.AddSingleton<ISymmetricCryptography, SymmetricCryptography>();
        // Each message type has one shared group instance, so every consumer that resolves it
        // publishes to the same set of connections.
        builder.Services.AddSingleton<IWebSocketGroup<Notification>, WebSocketGroup<Notification>>();
        builder.Services.AddSingleton<IWebSocketGroup<StateChangeModel>, WebSocketGroup<StateChangeModel>>();

        // SignalR for progress notifications
        builder.Services.AddSignalR();
        // Works with the OperationProgressHub that is mapped at /ws/operations once the app is
        // built.
        builder.Services.AddSingleton<IOperationProgressNotifier, OperationProgressNotifier>();
        // Use the agent's registry so desktop providers receive real progress callbacks.
        builder.Services.AddSingleton<ICloudDriveRegistry>(sp =>
            new DesktopAgentCloudDriveRegistry(sp.GetRequiredService<IDesktopAgentApp>()));

        // Create a factory that returns a fresh primary handler per HttpClient.
        // Sharing a single SocketsHttpHandler/HttpClientHandler between clients can
        // produce premature "Socket closed" errors when one client releases the
        // underlying connection pool while another is still waiting for a response.
        HttpMessageHandler CreateBackendHandler() => new SocketsHttpHandler
        {
            // Recycle connections every 2 min to flush stale sockets that the NLB
            // might have RST'd while keeping the TCP connection half-open.
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            // Cap the number of concurrent connections per backend server.
            MaxConnectionsPerServer = 20
        };

        builder.Services.AddSingleton<IDriveOperationService, DriveOperationService>();
        // Limits concurrent small-file metadata scans (WriteWithProgress) so their
        // per-file HTTP requests cannot saturate the shared CloudService connection
        // pool and starve concurrent large-file transfer streams.
        var fileOperationBudget = Math.Max(Environment.ProcessorCount * 2, 8);
        builder.Services.AddSingleton<IFileOperationBudget>(new FileOperationBudget(fileOperationBudget));
        // Relative request URIs in this typed client resolve against LoginUrl. The clients that
        // follow use ServiceUrl instead.
        builder.Services.AddHttpClient<IAuthenticationService, AuthenticationService>(client =>
        {
            client.BaseAddress = appSettings.LoginUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        // Service client for account management operations (uses Service API key)
        builder.Services.AddHttpClient<ICloudService, CloudService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        // This client and each one below it is built with the same pattern: base address
        // ServiceUrl and a primary handler from CreateBackendHandler. Each named client therefore
        // keeps its own connection pool under the lifetime and per-server limits set there.
        builder.Services.AddHttpClient<IFastrService, FastrService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IUserService, UserService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IBillingService, BillingService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IAdSignalDesktopService, AdSignalDesktopService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IProjectService, ProjectService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<ISharedCloudDriveService, SharedCloudDriveService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IUserGroupService, UserGroupService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);


        builder.Services.AddHttpClient<IUserPermissionService, UserPermissionService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<ISSOService, SSOService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IAgentCloudAccountService, AgentCloudAccountService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IAccountLogSettingService, AccountLogSettingService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IApiTokenService, ApiTokenService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IStorageService, StorageService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IDesktopTransferService, DesktopTransferService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IDesktopTransferHistoryService, DesktopTransferHistoryService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddHttpClient<IDesktopFastrSettingsService, DesktopFastrSettingsService>(client =>
        {
            client.BaseAddress = appSettings.ServiceUrl;
        }).ConfigurePrimaryHttpMessageHandler(CreateBackendHandler);

        builder.Services.AddLogging(logging =>
        {
            // The filters come from the "Logging" configuration section and output goes to the
            // console. TryAddEnumerable adds the NLog provider only if that same provider type is
            // not already registered, so calling this twice would not duplicate log output.
            logging.AddConfiguration(builder.Configuration.GetSection("Logging")).AddConsole();
            logging.Services.TryAddEnumerable(ServiceDescriptor.Transient<ILoggerProvider, NLogLoggerProvider>());
        });

        builder.Services.AddCors(options =>
        {
            // Origins come only from settings. ASP.NET Core does not allow AllowCredentials
            // together with a wildcard origin, so CORS must list explicit origins.
            options.AddDefaultPolicy(policy => policy
                .WithOrigins(appSettings.CORS)
                .AllowAnyMethod()
                .AllowAnyHeader()
                .AllowCredentials());
        });

        builder.Services.AddControllersWithLogging();
        builder.Services.AddEndpointsApiExplorer();
        // The "v1" name here must match the document path that UseSwagger serves.
        // EnableAnnotations makes Swagger read attribute-based operation metadata from the
        // controllers.
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
            {
                Title = "TorraRix Desktop API",
                Version = "v1",
                Description = "TorraRix Desktop Agent API"
            });
            c.EnableAnnotations();
        });

        var app = builder.Build();
        // The order of these steps matters. WebSockets must come before the endpoints so upgrade
        // requests reach controllers and the hub, and UseCors must sit between UseRouting and
        // UseAuthorization so preflight and credentialed requests get CORS headers.
        app.UseWebSockets();
        app.UseRouting();
        app.UseCors();
        app.UseAuthorization();
        app.MapControllers();

        // Map SignalR hub for real-time progress notifications
        app.MapHub<OperationProgressHub>("/ws/operations");

        // This rewrites a directory request such as "/" to its default file, so it has to run
        // before the static-file middleware that then serves it.
        app.UseDefaultFiles();
        // Serves files from the wwwroot folder under the content root at the site root.
        app.UseSpaStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(System.IO.Path.Combine(builder.Environment.ContentRootPath, "wwwroot")),
            RequestPath = "",
            OnPrepareResponse = ctx =>
            {
                // These three headers turn off caching in the browser and in proxies, so a changed
                // UI bundle is fetched again instead of an old copy being reused.
                ctx.Context.Response.Headers["Cache-Control"] = "no-cache, no-store";
                ctx.Context.Response.Headers["Pragma"] = "no-cache";
                ctx.Context.Response.Headers["Expires"] = "-1";
            }
        });

        // Both branches set up Swagger and the SPA fallback in the same way. They differ only in
        // the address: Development runs on the host's configured URLs, and other environments bind
        // to HostUrl.
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
            // The SPA fallback is added last, so any request that no controller, hub or static
            // file matched gets the UI entry page.
            app.UseSpa(spa => spa.Options.SourcePath = System.IO.Path.Combine(builder.Environment.ContentRootPath, "wwwroot"));
            app.Run();
        }
        else
        {
            app.UseSwagger();
            app.UseSwaggerUI();
            app.UseSpa(spa => spa.Options.SourcePath = System.IO.Path.Combine(builder.Environment.ContentRootPath, "wwwroot"));
            try
            {
                // Run blocks until the host shuts down. A port clash shows up as an IOException
                // that wraps AddressInUseException, and the filter below catches only that case.
                // Any other startup failure reaches the unhandled-exception handler above.
                app.Run(appSettings.HostUrl.ToString());
            }
            catch (System.IO.IOException ex) when (ex.InnerException is AddressInUseException)
            {
                // Another agent is already listening on the host URL; exit
                // instead of starting a second one.
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] Another agent is already listening on {appSettings.HostUrl}. Exiting.\n";
                // The message is appended to the same crash.log as the handlers above and only the
                // same two file errors are ignored. The console copy is always written.
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log"), line); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
                Console.Error.WriteLine(line);
                // Exit code 3 lets a launcher tell an agent that is already running apart from a
                // crash.
                Environment.Exit(3);
            }
        }
    }
}
