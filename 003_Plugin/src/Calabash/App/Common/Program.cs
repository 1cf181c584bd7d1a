using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Calabash.Common;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Calabash.App.Common
{
    /// <summary>
    /// 程序入口：单实例，构建主机与容器，在 STA 线程上运行 ICalabashApplication。
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            using (var host = BuildHost(args))
            {
                var hostConfigure = host.Services.GetRequiredService<IApplicationHostConfigure>();
                using (var mutex = new Mutex(true, hostConfigure.ApplicationMutexName, out var createdNew))
                {
                    if (!createdNew)
                    {
                        // 已有实例：通知它显示主窗口
                        if (EventWaitHandle.TryOpenExisting(hostConfigure.ApplicationMutexName + ".ShowMainWindow", out var showEvent))
                            showEvent.Set();
                        return 0;
                    }
                    var app = host.Services.GetRequiredService<ICalabashApplication>();
                    host.Services.GetService<global::Plugin.Abstract.ICommandRegisterService>();
                    var exitCode = app.Run();
                    Task.Run(() => host.StopAsync()).Wait();
                    return exitCode;
                }
            }
        }

        /// <summary>
        /// The generic host with Autofac, HttpClient, the web host with Startup, and every [Inject]
        /// class of this assembly. It is built, not started: the component manager starts the
        /// hosted services.
        /// </summary>
        public static IHost BuildHost(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureServices(services => services.AddHttpClient())
                .ConfigureContainer<ContainerBuilder>(builder => RegisterInjectTypes(builder, typeof(Program).Assembly))
                .ConfigureWebHostDefaults(web => web
                    .UseStartup<Startup>()
                    .ConfigureKestrel((context, options) => options.Listen(IPAddress.Loopback, int.Parse(context.Configuration["app:http_port"])))
                    .ConfigureServices(services =>
                    {
                        services.AddCors(options => options.AddPolicy("Default", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
                        services.AddRouting();
                        services.AddControllers();
                    }))
                .Build();
        }

        /// <summary>
        /// Registers each [Inject] class with the lifetime it names: keyed when KeyType and Key are
        /// set, else as itself and its interfaces (one instance for a singleton). A class with an
        /// environment variable is left out when that variable holds a value the gate refuses.
        /// </summary>
        internal static void RegisterInjectTypes(ContainerBuilder builder, Assembly assembly)
        {
            foreach (var type in LoadableTypes(assembly).Where(p => p.IsClass && !p.IsAbstract))
            {
                var inject = type.GetCustomAttribute<InjectAttribute>();
                if (inject == null || !IsEnabled(inject.DisableEnvironmentVariable)) continue;
                var registration = builder.RegisterType(type);
                if (inject.KeyType != null && inject.Key != null) registration.Keyed(inject.Key, inject.KeyType);
                else registration.AsSelf().AsImplementedInterfaces();
                if (inject.Lifetime == LifetimeType.Singleton) registration.SingleInstance();
                else registration.InstancePerDependency();
            }
        }

        /// <summary>
        /// As InjectAttribute's comment says: unset or empty, 0, false, null, 1, trun and true let
        /// the class in; any other value keeps it out.
        /// </summary>
        private static bool IsEnabled(string environmentVariable)
        {
            if (environmentVariable == null) return true;
            var value = Environment.GetEnvironmentVariable(environmentVariable);
            return string.IsNullOrEmpty(value) || new[] { "0", "false", "null", "1", "trun", "true" }.Contains(value.ToLowerInvariant());
        }

        /// <summary>
        /// The assembly's types; where some can't be loaded (WPF missing, as in tests on Linux),
        /// the others.
        /// </summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(p => p != null).ToArray();
            }
        }
    }
}
