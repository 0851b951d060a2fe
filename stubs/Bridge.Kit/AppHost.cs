// Stands in for the maker's Bridge kit: the back end's link to the Bridge host, here standard
// input and output, one JSON message a line.
using System.Text.Json;
using Bridge.Kit.Ipc;

namespace Bridge.Kit;

/// A back end that the Bridge host calls, and relays a phone's calls to.
public interface IMobileBackEnd
{
    event Action<string, object> Notify;
    Task<object> Call(string method, JsonElement? param);
    Task<object> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions);
}

public static class AppHost
{
    private sealed class Request
    {
        public JsonElement? Id { get; set; }
        public string Method { get; set; }
        public JsonElement? Params { get; set; }
        public List<string> Permissions { get; set; }
    }

    private sealed class Message
    {
        public JsonElement? Id { get; set; }
        public string Method { get; set; }
        public object Params { get; set; }
        public object Result { get; set; }
        public string Error { get; set; }
    }

    /// Creates the back end once and answers each request line in order, until input ends.
    public static int Run(string[] args, Func<IMobileBackEnd> create, object hooks = null, Action onPrepareWindow = null)
    {
        var backEnd = create();
        var output = new object();
        void Send(Message m)
        {
            var line = JsonSerializer.Serialize(m, Rpc.Json);
            lock (output) Console.Out.WriteLine(line);
        }
        backEnd.Notify += (method, value) => Send(new Message { Method = method, Params = value });
        while (Console.In.ReadLine() is string line)
        {
            if (line.Trim().Length == 0) continue;
            JsonElement? id = null;
            try
            {
                var request = JsonSerializer.Deserialize<Request>(line, Rpc.Json);
                id = request.Id;
                var reply = request.Permissions == null
                    ? backEnd.Call(request.Method, request.Params)
                    : backEnd.CallFromPhone(request.Method, request.Params, request.Permissions);
                Send(new Message { Id = id, Result = reply.GetAwaiter().GetResult() });
            }
            catch (Exception e)
            {
                Send(new Message { Id = id, Error = e is Plain ? e.Message : "Something went wrong." });
            }
        }
        return 0;
    }
}
