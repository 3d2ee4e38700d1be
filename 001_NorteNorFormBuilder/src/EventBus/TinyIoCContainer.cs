using System;
using System.Collections.Concurrent;
using System.Web;

namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    /// A small container: maps a contract type to an implementation, one instance per container
    /// or, after AsPerRequestSingleton, one per HTTP request.
    /// </summary>
    public sealed class TinyIoCContainer
    {
        private static readonly TinyIoCContainer _Current = new TinyIoCContainer();

        private readonly ConcurrentDictionary<Type, RegisterOptions> _Registrations = new ConcurrentDictionary<Type, RegisterOptions>();

        // Instances outside a request, and of registrations not per request, keyed by contract
        // type, so registering a type again keeps the instance already made.
        private readonly ConcurrentDictionary<Type, object> _Instances = new ConcurrentDictionary<Type, object>();

        public static TinyIoCContainer Current
        {
            get { return _Current; }
        }

        /// <summary>
        /// Registering a contract again replaces its registration.
        /// </summary>
        public RegisterOptions Register<RegisterType, RegisterImplementation>()
            where RegisterType : class
            where RegisterImplementation : class, RegisterType
        {
            var options = new RegisterOptions(typeof(RegisterImplementation));
            _Registrations[typeof(RegisterType)] = options;
            return options;
        }

        /// <summary>
        /// Throws for a contract never registered (UnregisteredResolutionActions.Fail).
        /// </summary>
        public ResolveType Resolve<ResolveType>()
            where ResolveType : class
        {
            var contract = typeof(ResolveType);
            RegisterOptions options;
            if (!_Registrations.TryGetValue(contract, out options))
            {
                throw new InvalidOperationException("Unable to resolve type: " + contract.FullName);
            }

            var context = HttpContext.Current;
            if (options.PerRequest && context != null)
            {
                var key = Tuple.Create(this, contract);
                var instance = context.Items[key];
                if (instance == null)
                {
                    instance = Activator.CreateInstance(options.ImplementationType);
                    context.Items[key] = instance;
                }
                return (ResolveType)instance;
            }

            return (ResolveType)_Instances.GetOrAdd(contract, t => Activator.CreateInstance(options.ImplementationType));
        }

        public sealed class RegisterOptions
        {
            internal RegisterOptions(Type implementationType)
            {
                ImplementationType = implementationType;
            }

            internal Type ImplementationType { get; private set; }

            internal bool PerRequest { get; private set; }

            /// <summary>
            /// One instance per HTTP request (kept in HttpContext.Items); with no HttpContext, one
            /// per container.
            /// </summary>
            public RegisterOptions AsPerRequestSingleton()
            {
                PerRequest = true;
                return this;
            }
        }
    }
}
