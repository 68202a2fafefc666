// Stand-in for JKang.IpcServiceFramework (see IpcServiceBuilder.cs): the client side. A call sends the
// method's name and its evaluated arguments and waits for the server's answer.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace JKang.IpcServiceFramework
{
    public class IpcServiceClientBuilder<TInterface> where TInterface : class
    {
        private IPAddress _address;
        private int _port;

        public IpcServiceClientBuilder<TInterface> UseTcp(IPAddress serverIp, int serverPort)
        {
            _address = serverIp;
            _port = serverPort;
            return this;
        }

        public IpcServiceClient<TInterface> Build()
        {
            return new IpcServiceClient<TInterface>(_address, _port);
        }
    }

    public class IpcServiceClient<TInterface> where TInterface : class
    {
        private readonly IPAddress _address;
        private readonly int _port;

        internal IpcServiceClient(IPAddress address, int port)
        {
            _address = address;
            _port = port;
        }

        public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TInterface, TResult>> exp,
            CancellationToken cancellationToken = default)
        {
            var call = (MethodCallExpression)exp.Body;
            var request = new IpcRequest
            {
                MethodName = call.Method.Name,
                Parameters = call.Arguments.Select(a => Expression.Lambda(a).Compile().DynamicInvoke()).ToArray()
            };

            using var client = new TcpClient();
            try
            {
                await client.ConnectAsync(_address, _port, cancellationToken);
            }
            catch (SocketException)
            {
                // Not rethrown: GetStream then fails with .NET's own "not connected" message, by which
                // callers tell a server that is offline.
            }
            var stream = client.GetStream();
            await IpcStream.WriteAsync(stream, request, cancellationToken);
            var response = await IpcStream.ReadAsync<IpcResponse>(stream, cancellationToken);
            if (!response.Succeeded)
            {
                throw new IpcServerException(response.Failure);
            }
            return (TResult)IpcStream.ToType(response.Data, typeof(TResult));
        }
    }

    /// <summary>
    /// Thrown by the client when the call failed inside the server.
    /// </summary>
    public class IpcServerException : Exception
    {
        public IpcServerException(string message) : base(message)
        {
        }
    }
}
