// Stand-in for the Microsoft.Owin package (not served here): only what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }
}

namespace Microsoft.Owin.Extensions
{
    // The namespace only has to exist for a using directive.
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.Owin.Builder
{
    public class AppBuilder : IAppBuilder
    {
        // Set in the environment by the last step of the chain: the request goes on to the host's own handler.
        public const string PassThroughKey = "host.PassThrough";

        private readonly List<Tuple<Type, object[]>> _middlewares = new List<Tuple<Type, object[]>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

        public IAppBuilder Use(object middleware, params object[] args)
        {
            _middlewares.Add(Tuple.Create((Type)middleware, args ?? new object[0]));
            return this;
        }

        public OwinMiddleware Build()
        {
            OwinMiddleware next = new PassThrough();
            for (int i = _middlewares.Count - 1; i >= 0; i--)
            {
                object[] args = new object[] { next }.Concat(_middlewares[i].Item2).ToArray();
                next = (OwinMiddleware)Activator.CreateInstance(_middlewares[i].Item1, args);
            }
            return next;
        }

        private class PassThrough : OwinMiddleware
        {
            public PassThrough() : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                context.Set(PassThroughKey, true);
                return Task.FromResult(0);
            }
        }
    }
}
