// Stand-in for the EasyCaching in-memory provider package (not served by any registry), written from
// its caller in StorageServerProtocol (SSCommsManagerServicesExtensions): registers a named in-memory provider with the
// served EasyCaching.Core, whose default factory hands it out by name.
using System;
using EasyCaching.Core;
using EasyCaching.Core.Configurations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EasyCaching.InMemory
{
    public static class InMemoryOptionsExtensions
    {
        /// <summary>
        /// Adds an in-memory cache called <paramref name="name"/>, configured by <paramref name="configure"/>.
        /// </summary>
        public static EasyCachingOptions UseInMemory(this EasyCachingOptions options, Action<InMemoryOptions> configure, string name)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A cache needs a name.", nameof(name));

            var inMemoryOptions = new InMemoryOptions();
            configure(inMemoryOptions);
            options.RegisterExtension(new InMemoryOptionsExtension(name, inMemoryOptions));
            return options;
        }

        private sealed class InMemoryOptionsExtension : IEasyCachingOptionsExtension
        {
            private readonly string _name;
            private readonly InMemoryOptions _options;

            public InMemoryOptionsExtension(string name, InMemoryOptions options)
            {
                _name = name;
                _options = options;
            }

            public void AddServices(IServiceCollection services)
            {
                // The served core's factory hands out the registered providers by name.
                services.TryAddSingleton<IEasyCachingProviderFactory, DefaultEasyCachingProviderFactory>();
                services.AddSingleton<IEasyCachingProvider>(_ => new InMemoryCachingProvider(_name, _options));
            }
        }
    }
}
