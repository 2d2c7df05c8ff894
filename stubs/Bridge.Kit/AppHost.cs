// Stands in for the Bridge engine (Bridge.Kit), which can't be had outside Bridge: it reads one JSON
// call a line on standard input, routes it to the back end and writes each answer and notification
// as one JSON line on standard output. Logs go to standard error.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Kit;

public static class AppHost
{
    /// <summary>Serves calls until the end of input, then waits for those still running.</summary>
    public static int Run(string[] args, Func<IMobileBackEnd> create, object? services, object? settings)
    {
        var output = Console.OpenStandardOutput();
        var gate = new object();
        void Write(Action<Utf8JsonWriter> body)
        {
            using var buffer = new MemoryStream();
            using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                body(w);
                w.WriteEndObject();
            }
            buffer.WriteByte((byte)'\n');
            lock (gate) { output.Write(buffer.GetBuffer(), 0, (int)buffer.Length); output.Flush(); }
        }
        void Value(Utf8JsonWriter w, string name, object? value)
        {
            w.WritePropertyName(name);
            JsonSerializer.Serialize(w, value, value?.GetType() ?? typeof(object), Rpc.Json);
        }

        var backEnd = create();
        backEnd.Notify += (method, param) => Write(w => { w.WriteString("method", method); Value(w, "params", param); });

        var running = new List<Task>();
        using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        while (input.ReadLine() is { } line)
        {
            if (line.Trim().Length == 0) continue;
            running.Add(Task.Run(async () =>
            {
                JsonElement? id = null;
                string method = "";
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var call = doc.RootElement.Clone();
                    if (call.TryGetProperty("id", out var i)) id = i;
                    method = call.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "";
                    JsonElement? param = call.TryGetProperty("params", out var p) ? p : null;
                    var result = call.TryGetProperty("phone", out var phone)
                        ? await backEnd.CallFromPhone(method, param, phone.EnumerateArray().Select(e => e.GetString() ?? "").ToList())
                        : await backEnd.Call(method, param);
                    Write(w => { Id(w, id); Value(w, "result", result); });
                }
                catch (Exception e)
                {
                    var error = e is JsonException ? "That call couldn't be read." : e is Plain ? e.Message : Errors.Plain(e, "call " + method);
                    Write(w => { Id(w, id); w.WriteString("error", error); });
                }
            }));
        }
        Task.WaitAll(running);
        return 0;
    }

    static void Id(Utf8JsonWriter w, JsonElement? id)
    {
        w.WritePropertyName("id");
        if (id is { } i) i.WriteTo(w); else w.WriteNullValue();
    }
}
