using System.Collections.Concurrent;
using System.Linq;

namespace Dalvino.Valvidex.Local.Root
{
    /// <summary>
    /// A Child as it registered at Handshake/Child.
    /// </summary>
    public class ChildInstance
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }
        public int Pid { get; set; }
    }

    /// <summary>
    /// The registered Children, one per name; requests use it at once.
    /// </summary>
    public static class OnlineChilds
    {
        private static readonly ConcurrentDictionary<string, ChildInstance> Childs = new ConcurrentDictionary<string, ChildInstance>();

        /// <summary>
        /// Registers the Child of that name, or replaces the one registered before.
        /// </summary>
        public static void Add(string name, int port, string path, int pid)
        {
            Childs[name] = new ChildInstance { Name = name, Port = port, Path = path, Pid = pid };
        }

        public static ChildInstance GetChild(string name)
        {
            return name != null && Childs.TryGetValue(name, out var child) ? child : null;
        }

        /// <summary>
        /// The name of a registered Child, or null when none is left.
        /// </summary>
        public static string GetChildToken()
        {
            return Childs.Keys.FirstOrDefault();
        }

        public static void RemoveChildTokenIfExists(string name)
        {
            Childs.TryRemove(name, out _);
        }

        public static string AsString()
        {
            return string.Join("; ", Childs.Values.Select(c => $"{c.Name} on port {c.Port}, pid {c.Pid}, path {c.Path}"));
        }
    }
}
