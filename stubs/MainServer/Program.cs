// Stand-in for the document system's main server, which can't be had: answers the form POSTs of the service's
// ApiRequest and EDoc2Api client by their module and fun values, from records loaded from the data file that the
// setting DataFile names.
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace MainServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var records = Records.Load(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["DataFile"] ?? "sample-data.json"));
            builder.Services.AddSingleton(records);
            var app = builder.Build();
            app.MapPost("/{controller}", async context =>
            {
                var form = await context.Request.ReadFormAsync();
                var reply = records.Answer(form["module"], form["fun"], form.ToDictionary(f => f.Key, f => f.Value.ToString()));
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(reply));
            });
            return app;
        }
    }
}
