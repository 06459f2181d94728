using eStation.Common.Data;
using eStation.Common.Entity;
using Serilog;
using System.Net;
using System.Text.Json;

namespace eStation.Common.Dummy
{
    public static class DummyHTTP
    {
        /// <summary>
        /// Answers HTTP on port 80 with the AP info as JSON
        /// </summary>
        public static void Init(ApInfo info)
        {
            // The listener lives only inside the task below; any exception, including a failing
            // Start, ends it for good and leaves only the log line.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:80/");
            Task.Run(async () =>
            {
                try
                {
                    listener.Start();
                    while (true)
                    {
                        var context = await listener.GetContextAsync();
                        // Serialized on each request, so later changes to this same info object
                        // show up in later answers.
                        var body = JsonSerializer.SerializeToUtf8Bytes(info, Constants.OptionConvert);
                        context.Response.ContentType = "application/json";
                        await context.Response.OutputStream.WriteAsync(body);
                        context.Response.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[HTTP]ERR");
                }
            });
        }
    }
}
