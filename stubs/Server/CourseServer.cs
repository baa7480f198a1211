// Stand-in for the course server that the app talks to (not reachable here): the API that the app's
// RestService calls, every answer computed from data.json and the course folders under courses/ of the
// data folder (the setting "data", by default the program's folder). The sign-ins are a plain
// stand-in: they check a user and password against data.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public class CourseServer
    {
        readonly string folder;

        CourseServer(WebApplication app)
        {
            App = app;
            folder = app.Configuration["data"] ?? AppContext.BaseDirectory;
        }

        public WebApplication App { get; }

        /// <summary>
        /// The tracked events, "username course lang action", in their order.
        /// </summary>
        public List<string> Tracked { get; } = new List<string>();

        public static CourseServer Create(string[] args)
        {
            CourseServer server = new CourseServer(WebApplication.CreateBuilder(args).Build());
            server.Map();
            return server;
        }

        JsonObject Data() => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "data.json"))).AsObject();

        IEnumerable<JsonNode> Users(string domain) =>
            Data()["users"].AsArray().Where(u => (string)u["domain"] == domain);

        JsonNode User(string domain, JsonObject request, bool checkPassword = true) =>
            Users(domain).FirstOrDefault(u => (string)u["username"] == (string)request["username"] &&
                (!checkPassword || (string)u["password"] == (string)request["password"]));

        static JsonObject Verified(JsonNode user) => user == null
            ? new JsonObject { ["verify"] = "0" }
            : new JsonObject
            {
                ["verify"] = "1",
                ["data"] = new JsonObject { ["market"] = (string)user["market"], ["name"] = (string)user["name"], ["surname"] = (string)user["surname"] }
            };

        void Map()
        {
            App.MapGet("/api/ping", () => Results.Ok());

            App.MapPost("/api/authenticate", (JsonObject request) => Verified(User("old", request)));

            App.MapPost("/api/dealer/authenticate", (JsonObject request) =>
            {
                JsonNode user = User("dealer", request);
                if (user == null)
                    return Results.Unauthorized();
                JsonNode market = Data()["markets"].AsArray().First(m => (string)m["code"] == (string)user["market"]);
                return Results.Json(new JsonObject
                {
                    ["name"] = (string)user["name"],
                    ["surname"] = (string)user["surname"],
                    ["market"] = Market(market)
                });
            });

            App.MapPost("/api/epl/authenticate", (JsonObject request) =>
                User("internal", request) != null ? Results.Ok() : Results.Unauthorized());

            // Internal users have passed EPL already: only whether they are allowed is checked.
            App.MapPost("/api/internal/authenticate", (JsonObject request) =>
            {
                JsonNode user = User("internal", request, checkPassword: false);
                return Verified(user != null && (bool)user["allowed"] ? user : null);
            });

            App.MapGet("/api/markets", () => new JsonArray(Data()["markets"].AsArray()
                .Select(m => (JsonNode)Market(m)).ToArray()));

            App.MapGet("/api/categories", (string range) =>
                Data()["categories"][range]?.DeepClone() ?? new JsonArray());

            App.MapPost("/api/courses", (JsonObject request) =>
            {
                JsonObject data = Data();
                JsonNode market = data["markets"].AsArray().FirstOrDefault(m => (string)m["code"] == (string)request["market"]);
                if (market == null)
                    return Results.NotFound();
                JsonObject answer = Market(market);
                answer["ranges"] = new JsonArray(market["ranges"].AsArray().Select(r => (JsonNode)new JsonObject
                {
                    ["code"] = (string)r["code"],
                    ["description"] = (string)r["description"],
                    ["courses"] = new JsonArray(r["courses"].AsArray().Select(id => Course(data, (string)id)).ToArray())
                }).ToArray());
                return Results.Json(answer);
            });

            App.MapPost("/api/track", (JsonObject request) =>
            {
                string track = $"{request["username"]} {request["course"]} {request["lang"]} {request["action"]}";
                lock (Tracked)
                    Tracked.Add(track);
                Console.WriteLine("track " + track);
                return Results.Ok();
            });

            // A language's zip: the folder that the link names, zipped.
            App.MapGet("/PRODNEW/{link}", (string link) =>
            {
                string course = Path.Combine(folder, "courses", Path.GetFileNameWithoutExtension(link));
                if (!link.EndsWith(".zip") || !Directory.Exists(course))
                    return Results.NotFound();
                MemoryStream zip = new MemoryStream();
                ZipFile.CreateFromDirectory(course, zip);
                return Results.File(zip.ToArray(), "application/zip", link);
            });
        }

        /// <summary>
        /// A market as the app's Market reads it, without its ranges.
        /// </summary>
        static JsonObject Market(JsonNode market) =>
            new JsonObject { ["code"] = (string)market["code"], ["descrizione"] = (string)market["descrizione"] };

        static JsonNode Course(JsonObject data, string id)
        {
            JsonNode course = data["courses"].AsArray().First(c => (string)c["id"] == id).DeepClone();
            course["image"] = new JsonObject { ["title"] = "data:image/png;base64," + (string)course["image"] };
            foreach (JsonNode language in course["languages"].AsArray())
            {
                string name = id + "_" + (string)language["code"];
                language["id"] = name;
                language["link"] = name + ".zip";
            }
            return course;
        }
    }
}
