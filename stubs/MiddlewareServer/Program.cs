// Stand-in for the Middleware server, which cannot be had here. It serves the calls that
// MiddlewareClient makes from a data folder holding one JSON file per equipment: what the
// server serves it, and what it has received. The files are read on each call.
//   dotnet run --project stubs/MiddlewareServer -- --urls http://127.0.0.1:5080 <data folder>
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MiddlewareServer
{
    public class StubServer
    {
        private static readonly string[] served = { "products", "planogram", "productimages", "promotions", "advertisements", "weather", "networkusage" };
        private static readonly string[] received = { "sales", "reloads", "cash", "messages", "events", "metadataupdate" };
        private static readonly string[] answeredTrue = { "sales", "reloads", "cash" };
        private static readonly object fileLock = new object();

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// The server; its last argument is the data folder.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            string folder = args[^1];
            Directory.CreateDirectory(folder);
            var app = WebApplication.CreateBuilder(args[..^1]).Build();

            app.MapGet("/api/ping/{name}", () => Results.Text("PONG"));

            app.MapPost("/api/Provision", (JsonObject request) =>
            {
                lock (fileLock)
                {
                    string tag = (string)request["tag"];
                    var (path, equipment) = Find(folder, x => (string)x["tag"] == tag);
                    if (equipment == null)
                    {
                        string name = "kiosk-" + Guid.NewGuid().ToString("N")[..8];
                        path = Path.Combine(folder, name + ".json");
                        equipment = new JsonObject
                        {
                            ["name"] = name,
                            ["apiKey"] = Guid.NewGuid().ToString("N"),
                            ["tag"] = tag,
                            ["activationCode"] = Random.Shared.Next(100000, 1000000).ToString(),
                            ["equipmentTypeId"] = request["equipmentTypeId"]?.DeepClone(),
                            ["teamViewerId"] = request["teamViewerId"]?.DeepClone()
                        };
                        Save(path, equipment);
                    }
                    return Results.Json(new { activationCode = (string)equipment["activationCode"], apiKey = (string)equipment["apiKey"], name = (string)equipment["name"] });
                }
            });

            app.MapGet("/api/Heartbeat/{name}", (string name, HttpRequest request) => WithEquipment(folder, request, equipment =>
            {
                var heartbeat = new JsonObject { ["time"] = DateTimeOffset.Now, ["name"] = name };
                string ipAddress = request.Headers["subcomponentIpAddress"];
                if (!string.IsNullOrEmpty(ipAddress))
                {
                    heartbeat["subcomponentIpAddress"] = ipAddress;
                }
                List(equipment, "heartbeats").Add(heartbeat);

                // Commands are queued for the equipment itself, not for its terminal.
                var commands = List(equipment, "commands");
                if (commands.Count == 0 || name != (string)equipment["name"])
                {
                    return Results.Text(string.Empty);
                }
                string command = (string)commands[0];
                commands.RemoveAt(0);
                return Results.Text(new JsonObject { ["Command"] = command }.ToJsonString(), "application/json");
            }));

            app.MapGet("/api/productimage/{name}", (string productCode, string imageType, HttpRequest request) => WithEquipment(folder, request, equipment =>
                Answer(equipment["productimages"]?.AsArray().FirstOrDefault(x => (string)x["ProductCode"] == productCode && string.Equals((string)x["ImageType"], imageType, StringComparison.OrdinalIgnoreCase)))));

            app.MapGet("/api/DataFile/{name}", (string dataFileGuid, HttpRequest request) => WithEquipment(folder, request, equipment =>
                Answer(equipment["datafiles"]?.AsArray().FirstOrDefault(x => string.Equals((string)x["DataFileGuid"], dataFileGuid, StringComparison.OrdinalIgnoreCase)))));

            app.MapGet("/api/{list}/{name}", (string list, HttpRequest request) => WithEquipment(folder, request, equipment =>
            {
                list = list.ToLowerInvariant();
                return served.Contains(list) ? Results.Text(equipment[list]?.ToJsonString() ?? "null", "application/json") : Results.NotFound();
            }));

            app.MapPost("/api/{list}/{name}", (string list, JsonNode body, HttpRequest request) => WithEquipment(folder, request, equipment =>
            {
                list = list.ToLowerInvariant();
                if (!received.Contains(list))
                {
                    return Results.NotFound();
                }
                List(equipment, list).Add(body);
                return answeredTrue.Contains(list) ? Results.Text("true") : Results.Ok();
            }));

            return app;
        }

        /// <summary>
        /// Runs the call on the equipment whose x-api-key was sent, and saves what it changed; 401 for an unknown key.
        /// </summary>
        private static IResult WithEquipment(string folder, HttpRequest request, Func<JsonObject, IResult> call)
        {
            lock (fileLock)
            {
                string apiKey = request.Headers["x-api-key"];
                var (path, equipment) = Find(folder, x => apiKey != null && (string)x["apiKey"] == apiKey);
                if (equipment == null)
                {
                    return Results.Unauthorized();
                }
                string before = equipment.ToJsonString();
                var result = call(equipment);
                if (equipment.ToJsonString() != before)
                {
                    Save(path, equipment);
                }
                return result;
            }
        }

        private static (string Path, JsonObject Equipment) Find(string folder, Func<JsonObject, bool> match)
        {
            foreach (var path in Directory.GetFiles(folder, "*.json"))
            {
                var equipment = JsonNode.Parse(File.ReadAllText(path)).AsObject();
                if (match(equipment))
                {
                    return (path, equipment);
                }
            }
            return (null, null);
        }

        private static JsonArray List(JsonObject equipment, string key)
        {
            if (equipment[key] == null)
            {
                equipment[key] = new JsonArray();
            }
            return equipment[key].AsArray();
        }

        private static IResult Answer(JsonNode item)
        {
            return item == null ? Results.NotFound() : Results.Text(item.ToJsonString(), "application/json");
        }

        private static void Save(string path, JsonObject equipment)
        {
            // Written whole and then moved, so that a reader never sees half a file.
            File.WriteAllText(path + ".tmp", equipment.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            File.Move(path + ".tmp", path, true);
        }
    }
}
