// Stand-in for JKang.IpcServiceFramework, which no registry here serves: a small TCP IPC with the members
// that the Child and Root call. This file registers the contracts that a host serves.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace JKang.IpcServiceFramework
{
    public static class IpcServiceCollectionExtensions
    {
        public static IServiceCollection AddIpc(this IServiceCollection services, Action<IpcServiceBuilder> configure)
        {
            configure(new IpcServiceBuilder(services));
            return services;
        }
    }

    public class IpcServiceBuilder
    {
        private readonly IServiceCollection _services;

        public IpcServiceBuilder(IServiceCollection services)
        {
            _services = services;
        }

        /// <summary>
        /// This stand-in serves TCP endpoints only: the named-pipe options are taken and left unused.
        /// </summary>
        public IpcServiceBuilder AddNamedPipe(Action<NamedPipeOptions> configure)
        {
            configure(new NamedPipeOptions());
            return this;
        }

        public IpcServiceBuilder AddService<TContract, TImplementation>()
            where TContract : class
            where TImplementation : class, TContract
        {
            _services.AddTransient<TContract, TImplementation>();
            return this;
        }
    }

    public class NamedPipeOptions
    {
        public int ThreadCount { get; set; }
    }
}
