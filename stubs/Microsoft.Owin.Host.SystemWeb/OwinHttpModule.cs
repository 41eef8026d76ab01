// Stand-in for the Microsoft.Owin.Host.SystemWeb package (not served here): only what this project calls.
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Security;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    // Registered in Web.config (system.web/httpModules). Builds the pipeline once from the class named by the
    // appSetting "owin:appStartup" (its Configuration(IAppBuilder)); runs it after forms authentication
    // (PostAuthenticateRequest): a middleware that answers ends the request, otherwise it goes on to its handler (MVC).
    // The authentication middlewares' response side (sign-ins, sign-outs, challenges of a 401) runs after the handler
    // (PostRequestHandlerExecute, before FormsAuthenticationModule sees a 401 in EndRequest), or in EndRequest for a
    // request that ended early.
    public sealed class OwinHttpModule : IHttpModule
    {
        private const string AppliedKey = "host.ResponseApplied";
        private static readonly object BuildLock = new object();
        private static volatile OwinMiddleware _pipeline;

        public void Init(HttpApplication application)
        {
            application.PostAuthenticateRequest += (sender, e) => Invoke((HttpApplication)sender);
            application.PostRequestHandlerExecute += (sender, e) => ApplyResponse(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => ApplyResponse(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
            // Nothing to release: the pipeline is shared by all application instances for the app domain's life.
        }

        private static void Invoke(HttpApplication application)
        {
            OwinContext context = OwinContext.For(new HttpContextWrapper(application.Context));
            RunSynchronously(() => GetPipeline().Invoke(context));
            if (!context.Get<bool>(AppBuilder.PassThroughKey))
            {
                application.CompleteRequest();
            }
        }

        private static void ApplyResponse(HttpContext httpContext)
        {
            OwinContext context = OwinContext.Find(httpContext.Items);
            if (context == null || context.Get<bool>(AppliedKey))
            {
                return;
            }
            context.Set(AppliedKey, true);
            foreach (var source in Enumerable.Reverse(AuthenticationManager.Sources(context)).ToList())
            {
                RunSynchronously(source.ApplyResponseAsync);
            }
        }

        // Without the request's synchronization context, so that awaited work cannot wait for the blocked request thread.
        private static void RunSynchronously(Func<Task> action)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                action().GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private static OwinMiddleware GetPipeline()
        {
            if (_pipeline == null)
            {
                lock (BuildLock)
                {
                    if (_pipeline == null)
                    {
                        string name = ConfigurationManager.AppSettings["owin:appStartup"];
                        Type type = Type.GetType(name) ?? BuildManager.GetReferencedAssemblies().Cast<Assembly>().Concat(AppDomain.CurrentDomain.GetAssemblies())
                            .Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                            ?? throw new InvalidOperationException("The appSetting owin:appStartup names no loaded type: " + name);
                        var builder = new AppBuilder();
                        type.GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(Activator.CreateInstance(type), new object[] { builder });
                        _pipeline = builder.Build();
                    }
                }
            }
            return _pipeline;
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context) => OwinContext.For(context);
    }

    public static class HttpRequestBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return OwinContext.For(request.RequestContext?.HttpContext ?? new HttpContextWrapper(HttpContext.Current));
        }
    }
}
