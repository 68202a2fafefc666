// Stand-in for JKang.IpcServiceFramework (see IpcServiceBuilder.cs): the messages that cross the socket,
// one line of JSON each way per call.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JKang.IpcServiceFramework
{
    internal class IpcRequest
    {
        public string MethodName { get; set; }
        public object[] Parameters { get; set; }
    }

    internal class IpcResponse
    {
        public bool Succeeded { get; set; }
        public object Data { get; set; }
        public string Failure { get; set; }
    }

    internal static class IpcStream
    {
        public static async Task WriteAsync(Stream stream, object message, CancellationToken cancellationToken)
        {
            var writer = new StreamWriter(stream, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), cancellationToken);
            await writer.FlushAsync(cancellationToken);
        }

        public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
        {
            var line = await new StreamReader(stream, leaveOpen: true).ReadLineAsync(cancellationToken);
            return JsonSerializer.Deserialize<T>(line ?? throw new EndOfStreamException("The IPC peer closed the connection."));
        }

        /// <summary>
        /// A value that crossed the socket as object arrives as a JsonElement, or as null.
        /// </summary>
        public static object ToType(object value, Type type)
        {
            return value is JsonElement element ? element.Deserialize(type) : null;
        }
    }
}
