// Stand-in for JKang.IpcServiceFramework (see IpcServiceBuilder.cs): the server side. Each call resolves the
// contract from the service provider, invokes the named method and sends back its result or its failure.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace JKang.IpcServiceFramework
{
    public class IpcServiceHostBuilder
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly List<TcpEndpoint> _endpoints = new List<TcpEndpoint>();

        public IpcServiceHostBuilder(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The name and allowClientExecution are taken for the caller's signature; every endpoint here
        /// serves calls from any local client.
        /// </summary>
        public IpcServiceHostBuilder AddTcpEndpoint<TContract>(string name, IPAddress ipEndpoint, int port,
            bool allowClientExecution = false) where TContract : class
        {
            _endpoints.Add(new TcpEndpoint(typeof(TContract), ipEndpoint, port));
            return this;
        }

        public IpcServiceHost Build()
        {
            return new IpcServiceHost(_serviceProvider, _endpoints);
        }
    }

    public class IpcServiceHost
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly List<TcpEndpoint> _endpoints;

        internal IpcServiceHost(IServiceProvider serviceProvider, List<TcpEndpoint> endpoints)
        {
            _serviceProvider = serviceProvider;
            _endpoints = endpoints;
        }

        /// <summary>
        /// Binds every endpoint before it returns, so a port that cannot be bound throws here; the task then
        /// runs until the token is cancelled.
        /// </summary>
        public Task RunAsync(CancellationToken cancellationToken = default)
        {
            var listeners = _endpoints.Select(e => e.Start(_serviceProvider, cancellationToken)).ToList();
            return Task.WhenAll(listeners);
        }
    }

    internal class TcpEndpoint
    {
        private readonly Type _contract;
        private readonly IPAddress _address;
        private readonly int _port;

        public TcpEndpoint(Type contract, IPAddress address, int port)
        {
            _contract = contract;
            _address = address;
            _port = port;
        }

        public Task Start(IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            var listener = new TcpListener(_address, _port);
            listener.Start();
            return AcceptAsync(listener, serviceProvider, cancellationToken);
        }

        private async Task AcceptAsync(TcpListener listener, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync(cancellationToken);
                    _ = Task.Run(() => ServeAsync(client, serviceProvider));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        private async Task ServeAsync(TcpClient client, IServiceProvider serviceProvider)
        {
            using (client)
            {
                var stream = client.GetStream();
                var request = await IpcStream.ReadAsync<IpcRequest>(stream, CancellationToken.None);
                IpcResponse response;
                try
                {
                    using var scope = serviceProvider.CreateScope();
                    var service = scope.ServiceProvider.GetRequiredService(_contract);
                    var method = _contract.GetMethods()
                        .Single(m => m.Name == request.MethodName && m.GetParameters().Length == request.Parameters.Length);
                    var arguments = method.GetParameters()
                        .Select((p, i) => IpcStream.ToType(request.Parameters[i], p.ParameterType)).ToArray();
                    response = new IpcResponse { Succeeded = true, Data = method.Invoke(service, arguments) };
                }
                catch (Exception e)
                {
                    var failure = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    response = new IpcResponse { Failure = failure.Message };
                }
                await IpcStream.WriteAsync(stream, response, CancellationToken.None);
            }
        }
    }
}
